/*
 * Tracks which known player processes are running. StartAppMonitor first scans running processes
 * for each given player. It records each match once in the shared static CurrentOpenPlayerList and
 * hooks the caller's exit handler to it. It then starts a WMI process-start trace watcher that
 * passes new processes to the caller's open handler. StopAppMonitor clears the list and stops that
 * watcher.
 */
using Evritra.VantageService.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;


namespace Evritra.VantageService.ContractHandler.WMIHandler
{
    public class Player
    {
        public string Pid { get; set; }
        public string Name { get; set; }
        public bool IsSupport { get; set; }
        public string UserModelId { get; set; }
        public IActionFilter Filter { get; set; }
        public bool Suspended { get; set; }

    }

    public class PlayerManager
    {
        static List<Player> currentOpenPlayerList;
        /// <summary>
        /// Created lazily, so reads never return null. Assigning null makes the next read create a
        /// new empty list.
        /// </summary>
        public static List<Player> CurrentOpenPlayerList
        { 
            get
            {
                if(currentOpenPlayerList == null)
                currentOpenPlayerList = new List<Player>();

                return currentOpenPlayerList;
            }
            set { currentOpenPlayerList = value; }
        }

        public static void StartAppMonitor(List<Player> playerList, EventArrivedEventHandler openEvent, EventHandler exitedEvent)
        {
            Process_Monitor(playerList, exitedEvent);
            StartWatch(openEvent);
        }

        /// <summary>
        /// Created once. The open handler from the first call stays attached, and later calls only
        /// restart the watcher.
        /// </summary>
        static ManagementEventWatcher startWatch = null;
        static void StartWatch(EventArrivedEventHandler openEvent)
        {
            try 
            {
                if (startWatch == null)
                {
                    startWatch = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM Win32_ProcessStartTrace"));
                    startWatch.EventArrived += openEvent;
                }
                startWatch.Start();
            }
            catch(Exception ex)
            {
                LogUtil.Logger.Error("SR:StartWatch Exception " + ex.Message);
            }

        }

        static void Process_Monitor(List<Player> playerList, EventHandler exitedEvent)
        {
            foreach (Player player in playerList.ToList())
            {
                ExitedEvent(player, exitedEvent);
            }
        }

        /// <summary>
        /// Normalises the name before searching. For example, " Foo.EXE " becomes "foo", which
        /// matches Process.ProcessName because that has no extension.
        /// </summary>
        public static void ExitedEvent(Player player, EventHandler exitedEvent)
        {
            try 
            {
                string process_name = player.Name.ToLower().Replace(".exe", "").Trim();
                Process[] ps = Process.GetProcessesByName(process_name);
                if (ps.Count() > 0)
                {
                    foreach (Process p in ps)
                    {
                        if (p.ProcessName.ToLower() == process_name)
                        {
                            // The player is looked up by name, so it is added only once. Later
                            // processes with the same name are skipped, and the exit handler is
                            // attached to one process per player.
                            Player openPlayer = CurrentOpenPlayerList.Where(x => x.Name.ToLower() == player.Name.Trim().ToLower()).FirstOrDefault();
                            if (openPlayer == null)
                            {
                                CurrentOpenPlayerList.Add(player);
                                // Exited is raised only when EnableRaisingEvents is true.
                                p.EnableRaisingEvents = true;
                                p.Exited += exitedEvent;
                            }
                        }
                    }
                }
            }
            catch(Exception ex) 
            {
                LogUtil.Logger.Error("SR:ExitedEvent Exception "+ ex.Message);
            }
        }

        public static void StopAppMonitor()
        {
            try
            {
                if (startWatch != null)
                {
                    // The list is cleared only when a start watcher exists, that is, after
                    // StartWatch created one.
                    CurrentOpenPlayerList.Clear();
                    startWatch.Stop();
                }
            }
            catch (Exception ex) 
            {
                LogUtil.Logger.Error("SR:StopAppMonitor Exception " + ex.Message);
            }
        }
    }
}
