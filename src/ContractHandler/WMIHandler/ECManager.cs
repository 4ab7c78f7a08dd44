/*
 * Calls methods of the EVRITRA_SR_DATA WMI class in root\wmi and watches EVRITRA_SR_EVENT. Each
 * query method fills a dictionary of input parameters, passes it to WmiQuery and treats only a
 * result of 1 as true. StartEvent and StopEvent share one static watcher, which is created on the
 * first successful start and afterwards only started and stopped.
 */
using Evritra.VantageService.Utilities;
using System;
using System.Collections.Generic;
using System.Management;

namespace Evritra.VantageService.ContractHandler.WMIHandler
{
    public class ECManager
    {
        static readonly String WMI_NAMESPACE = @"root\wmi";
        static readonly String WMI_CLASS = "EVRITRA_SR_DATA";
        static readonly String WMI_EVENT = "EVRITRA_SR_EVENT";
        static readonly string WMI_GET_Capability = "GetCapability";
        static readonly string WMI_GET_DataValue = "GetDataValue";
        static readonly string WMI_START_ECMonitor = "StartECMonitor";
        static readonly string WMI_STOP_ECMonitor = "StopECMonitor";
        /// <summary>
        /// Shared by StartEvent and StopEvent. It stays null until StartEvent connects and creates
        /// it.
        /// </summary>
        static ManagementEventWatcher eventwatcher = null;
        /// <summary>
        /// Returns true only for a result of 1. A result of 0 returns false quietly. Any other
        /// value returns false and is logged as an unknown state, including -255 when no instance
        /// produced output.
        /// </summary>
        public static bool GetCapability()
        {
            int ret = -0xff;
            Dictionary<string, int> dic=new Dictionary<string, int> { {"datatype", 4 } };
            // Only the integer half of the tuple is used, so a failed query shows up as the
            // default -255.
            ret = WmiQuery(dic, WMI_GET_Capability, "Data", "GetCapability").Item2;
            LogUtil.Logger.Info($"SR:GetCapability result {ret}," + "1:support SR feature,0:not support SR feature");
            if (ret == 1)
            {
                return true;
            }
            else if(ret!=0 && ret!= 1)
            {
                LogUtil.Logger.Warn($"SR:GetCapability result {ret} Unknown state");
            }
            return false;
        }

        /// <summary>
        /// Uses the same mapping and the same datatype input as GetCapability, but invokes
        /// GetDataValue.
        /// </summary>
        public static bool GetStatus()
        {
            int ret = -0xff;
            Dictionary<string, int> dic = new Dictionary<string, int> { { "datatype", 4 } };
            ret = WmiQuery(dic, WMI_GET_DataValue, "Data", "GetStatus").Item2;
            LogUtil.Logger.Info($"SR:GetStatus result {ret}," + "1:support player optimization,0:not support player optimization");
            if (ret == 1)
            {
                return true;
            }
            else if (ret != 0 && ret != 1)
            {
                LogUtil.Logger.Warn($"SR:GetStatus result {ret} Unknown state");
            }
            return false;
        }
        public static bool StartECMonitor()
        {
            int ret = -0xff;
            Dictionary<string, int> dic = new Dictionary<string, int>
                {
                    {"datatype", 2 },
                    {"value", 0 }
                };
            // Reads the "ret" output parameter rather than "Data". Any value other than 1 is
            // logged as a failure.
            ret = WmiQuery(dic, WMI_START_ECMonitor,"ret", "StartECMonitor").Item2;
            if(ret == 1)
            {
                return  true;
            }
            else
            {
                LogUtil.Logger.Warn($"SR:StartECMonitor result {ret} represents failure");
            }
            return false;
        }

        public static void StartEvent(EventArrivedEventHandler eventHandler)
        {
            try
            {
                // The handler is attached only when the watcher is first created. Later calls just
                // restart the watcher and ignore the handler passed in.
                if (eventwatcher == null)
                {
                    // Uses the same root\WMI namespace as the queries, reached through localhost.
                    ManagementScope scope = new ManagementScope(@"\\localhost\root\WMI", null);
                    scope.Connect();
                    eventwatcher = new ManagementEventWatcher(scope, new EventQuery("Select * From " + WMI_EVENT));
                    eventwatcher.EventArrived += eventHandler;
                }
                eventwatcher.Start();
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("SR:StartEvent Exception " + ex.Message);
            }
        }

        public static void StopEvent()
        {
            try
            {
                // Stops the watcher without disposing it, so a later StartEvent restarts the same
                // watcher with its original handler.
                if (eventwatcher != null)
                {
                    eventwatcher.Stop();
                }
            }
            catch (Exception ex) 
            {
                LogUtil.Logger.Error("SR:StopEvent Exception " + ex.Message);
            }

        }

        public static bool StopECMonitor()
        {
            int ret = -0xff;
            Dictionary<string, int> dic = new Dictionary<string, int>
            {
                    {"datatype", 3 },
                    {"value", 0 }
            };
            ret = WmiQuery(dic, WMI_STOP_ECMonitor,"ret", "StopECMonitor").Item2;
            if (ret == 1) 
            {
                return true;
            }
            else
            {
                LogUtil.Logger.Warn($"SR:StopECMonitor result {ret} represents failure");
            }
            return false;
        }


        /// <summary>
        /// Returns (completed, value) and logs exceptions instead of throwing. completed is true
        /// only when the search and every invocation finish without an exception. value is -500 for
        /// an empty method name, -501 for an empty output name, and -255 when no instance returned
        /// output. Otherwise value is the output of the last instance enumerated.
        /// </summary>
        public static Tuple<bool, int> WmiQuery(Dictionary<string, int> keyValuePairs, string method, string outParam = "ret", string refer = "")
        {
            bool ret = false;
            int invoke_ret = -0xff;
            if (String.IsNullOrEmpty(method))
            {
                invoke_ret = -500;
            }
            else if (String.IsNullOrEmpty(outParam))
            {
                invoke_ret = -501;
            }
            else
            {
                try
                {
                    // Every instance of the class is invoked in turn with the same inputs, and
                    // each one overwrites invoke_ret.
                    using (System.Management.ManagementObjectSearcher search = new System.Management.ManagementObjectSearcher(WMI_NAMESPACE, "SELECT * FROM " + WMI_CLASS))
                    using (System.Management.ManagementObjectCollection collection = search.Get())
                    {
                        foreach (System.Management.ManagementObject srData in collection)
                        {
                            using (srData)
                            {
                                ManagementBaseObject inParams = srData.GetMethodParameters(method);
                                if (keyValuePairs != null)
                                {
                                    foreach (KeyValuePair<string, int> keyValuePair in keyValuePairs)
                                    {
                                        // Each key must be an input parameter name of the method
                                        // being invoked.
                                        inParams[keyValuePair.Key] = keyValuePair.Value;
                                    }
                                }
                                ManagementBaseObject outParams = srData.InvokeMethod(method, inParams, null);
                                if (outParams != null)
                                {
                                    LogUtil.Logger.Info($"SR:WmiQuery {refer} result {outParams[outParam]}");
                                    // A null output value converts to 0. A value that cannot be
                                    // converted throws and lands in the general catch with
                                    // completed false.
                                    invoke_ret = Convert.ToInt32(outParams[outParam]);
                                }
                            }
                        }
                    }
                    ret = true;
                }
                catch (ManagementException ex)
                {
                    LogUtil.Logger.Error($"SR:WmiQuery {refer} result {invoke_ret} ManagementException {ex.Message}");
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error($"SR:WmiQuery {refer} result {invoke_ret} Exception：{ex.Message}");
                }
            }
            return Tuple.Create(ret, invoke_ret);
        }
    }
}
