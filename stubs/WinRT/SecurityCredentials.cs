// Stand-in for WinRT Windows.Security.Credentials (PasswordVault, PasswordCredential).
// The vault is per user, kept in LocalApplicationData/evritra-host/vault.json (~/.local/share/evritra-host/vault.json):
// [ { "resource": "...", "userName": "...", "password": "..." } ]
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Windows.Security.Credentials
{
    public sealed class PasswordCredential
    {
        public PasswordCredential(string resource, string userName, string password)
        {
            Resource = resource;
            UserName = userName;
            Password = password;
        }

        /// <summary>
        /// Internal and read-only here, while WinRT's PasswordCredential exposes Resource and
        /// UserName as public settable properties.
        /// </summary>
        internal string Resource { get; }

        internal string UserName { get; }

        /// <summary>
        /// Read-only here, unlike WinRT, where Password can be set.
        /// </summary>
        public string Password { get; }
    }

    public sealed class PasswordVault
    {
        private static readonly object Sync = new object();

        private sealed class Entry
        {
            [JsonProperty("resource")] public string Resource { get; set; }
            [JsonProperty("userName")] public string UserName { get; set; }
            [JsonProperty("password")] public string Password { get; set; }
        }

        public PasswordCredential Retrieve(string resource, string userName)
        {
            lock (Sync)
            {
                var entries = Load();
                var i = IndexOf(entries, resource, userName);
                if (i < 0)
                {
                    throw NotFound();
                }
                return new PasswordCredential(entries[i].Resource, entries[i].UserName, entries[i].Password);
            }
        }

        public void Add(PasswordCredential credential)
        {
            if (credential == null) throw new ArgumentNullException(nameof(credential));
            lock (Sync)
            {
                var entries = Load();
                var i = IndexOf(entries, credential.Resource, credential.UserName);
                if (i >= 0)
                {
                    entries.RemoveAt(i);
                }
                entries.Add(new Entry { Resource = credential.Resource, UserName = credential.UserName, Password = credential.Password });
                Save(entries);
            }
        }

        public void Remove(PasswordCredential credential)
        {
            if (credential == null) throw new ArgumentNullException(nameof(credential));
            lock (Sync)
            {
                var entries = Load();
                var i = IndexOf(entries, credential.Resource, credential.UserName);
                if (i < 0)
                {
                    throw NotFound();
                }
                entries.RemoveAt(i);
                Save(entries);
            }
        }

        private static Exception NotFound()
        {
            // A plain Exception with the default HResult; WinRT's vault raises an exception that
            // carries the element-not-found HRESULT.
            return new Exception("Element not found.");
        }

        private static int IndexOf(List<Entry> entries, string resource, string userName)
        {
            return entries.FindIndex(e => e.Resource == resource && e.UserName == userName);
        }

        private static string VaultPath
        {
            get
            {
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "evritra-host");
                Directory.CreateDirectory(folder);
                return Path.Combine(folder, "vault.json");
            }
        }

        private static List<Entry> Load()
        {
            var path = VaultPath;
            if (!File.Exists(path))
            {
                return new List<Entry>();
            }
            return JsonConvert.DeserializeObject<List<Entry>>(File.ReadAllText(path)) ?? new List<Entry>();
        }

        private static void Save(List<Entry> entries)
        {
            File.WriteAllText(VaultPath, JsonConvert.SerializeObject(entries, Formatting.Indented));
        }
    }
}
