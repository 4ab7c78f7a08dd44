/*
 * Runs the service against a local cloud server. The server's folder is filled with XML signed
 * under the test CA, and the CloudLinks registry values point the service at it. Each test
 * restarts the service after preparing files, then polls what the service writes: the hypothesis
 * config, the etag cache, and the Update folder of downloaded add-ins. Tampered or wrongly hashed
 * copies must be refused, and the earlier state must be kept. Dispose undoes the files, registry
 * values and server, then starts the service again for the rest of the collection.
 * SignedContentRuleTests uses the same static builders to check signature trust, file hashes, dice
 * rolls and hypothesis diffs directly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Evritra.Vantage.Utilities.CVHelper.Validation;
using Evritra.VantageService.ContractHandler.DeviceFilter.Hypothesis.Dicer;
using Evritra.VantageService.ContractHandler.DeviceFilter.Hypothesis.Diff;
using Evritra.VantageService.ContractHandler.DeviceFilter.Hypothesis.Model;
using Evritra.VantageService.Subscription;
using Evritra.VantageService.Tests.Support;
using Evritra.VantageService.Utilities;
using static Evritra.VantageService.Tests.SignedContentTests;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Evritra.VantageService.Tests
{
    // the service with CloudLinks pointing at the cloud stand-in, which serves content signed with the test CA
    [Collection("service process")]
    public class SignedContentTests : IDisposable
    {
        private const string ServiceKey = @"SOFTWARE\WOW6432Node\Evritra\VantageService";
        private const string LinksKey = ServiceKey + @"\CloudLinks";
        private const string InstalledKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\VantageSRV_is1";
        /// <summary>
        /// Backslashes become forward slashes and a trailing slash is added, so paths below can be
        /// joined with plain string concatenation.
        /// </summary>
        private static readonly string Root = VantageConfigUtil.ConfigurationRoot.Replace('\\', '/') + "/";
        private static readonly string[] Links = { "Hypothesis", "Subscription", "Packages" };
        /// <summary>
        /// Parallel to Links: each link value is the server URL plus the entry at the same index,
        /// and Packages gets the bare URL.
        /// </summary>
        private static readonly string[] Served = { "/HypothesisGroups.xml", "/VantageSubscription.xml", "" };
        private readonly ServiceFixture _service;
        private readonly string _cloud = Path.Combine(Path.GetTempPath(), "vantage-cloud-" + Guid.NewGuid().ToString("N"));
        private readonly Process _server;
        private readonly string _url;
        private readonly RegistryValues _registry = new RegistryValues();

        public SignedContentTests(ServiceFixture service)
        {
            _service = service;
            Directory.CreateDirectory(_cloud);
            // The cloud server serves the given folder and prints its base URL as the first line
            // of stdout, which is read next.
            _server = ServiceFixture.Run("mono", Path.Combine(ServiceFixture.OutputFolder, "Evritra.Vantage.CloudServer.exe") + " " + _cloud, _cloud, redirectInput: true);
            _url = _server.StandardOutput.ReadLine();
            for (var i = 0; i < Links.Length; i++)
            {
                _registry.Set(Registry.LocalMachine, LinksKey, Links[i], _url + Served[i]);
            }
        }

        public void Dispose()
        {
            // The service is stopped before the files are cleaned, so it cannot rewrite them
            // during the cleanup, and started again last, after the cloud server is gone.
            _service.Stop();
            Clean();
            _registry.Dispose();
            _server.Kill();
            Directory.Delete(_cloud, true);
            _service.Start();
        }

        [Fact]
        public void HypothesisGroupsAreFilteredRolledSavedAndTamperedCopiesRefused()
        {
            // Group choices are name and percent pairs. Single has no filter, Halves has the
            // Windows filter, and Elsewhere has the Linux filter; the saved choices below show
            // which ones the service kept.
            var signed = Signed(Groups(Group("Single", null, "only", 100) +
                Group("Halves", Windows, "left", 50, "right", 50) + Group("Elsewhere", Linux, "never", 100)));
            Put("HypothesisGroups.xml", signed);
            var config = Root + "SystemData/Hypothesis/hypothesis.config";
            Restart();
            // Until retries while the config is missing or half written, because parse errors are
            // swallowed.
            var saved = Until(() => JObject.Parse(File.ReadAllText(config)));
            var choices = (JObject)saved["Choiceses"];
            // Two groups are saved: Elsewhere's filter keeps it out.
            Assert.Equal(2, choices.Count);
            Assert.Equal("only", (string)choices["Single"]);
            // Halves is split 50/50, so either choice is valid; the rolled one is stored and
            // reused below.
            Assert.Contains((string)choices["Halves"], new[] { "left", "right" });

            var calc = "{\"Contract\":\"Utilities.DeviceFilter\",\"Command\":\"calc\",\"Payload\":\"{\\\"var\\\":\\\"HypothesisGroups\\\"}\"}";
            // The DeviceFilter calc request comes from a client signed with the test maker, and
            // the client's folder is deleted straight after.
            var client = ServiceFixture.BuildClient(TestSigning.Maker);
            var response = JObject.Parse(_service.SendFrom(client, calc));
            Directory.Delete(Path.GetDirectoryName(client), true);
            // The service's calculated HypothesisGroups value must equal the choices it saved.
            Assert.Equal(choices, JObject.Parse((string)response["Payload"])["result"]);

            // The text is changed after signing, so the signature no longer holds, while the
            // content stays valid XML.
            Put("HypothesisGroups.xml", signed.Replace("\"left\"", "\"lefT\""));
            var written = File.GetLastWriteTimeUtc(config);
            // No cleanup this time, so the saved config and its choices remain for the service to
            // keep or overwrite.
            Restart(clean: false);
            // Waits for a rewrite newer than the earlier one, so the comparison looks at what the
            // service wrote after refusing the copy.
            var kept = Until(() => File.GetLastWriteTimeUtc(config) > written ? JObject.Parse(File.ReadAllText(config)) : null);
            Assert.Equal(choices, kept["Choiceses"]);
            Assert.Equal(saved["CurrentConfiguration"], kept["CurrentConfiguration"]);
            // the refused copy's entity tag is not kept, so the next request fetches the served copy again
            Assert.Equal((string)saved["Etag"], (string)kept["Etag"]);
        }

        [Fact]
        public void SubscriptionUpdateDownloadsApplicableAddinsWhoseHashesMatchUnlessBypassed()
        {
            // Four add-ins. BadHashAddin's Hash is taken from other content than its cab,
            // FilteredAddin has the Linux filter, GoodAddin has the Windows filter, and
            // InstalledAddin has none. The service entry's hash matches the "svc" file put below.
            var subscription = Subscription(ServedAddin("BadHashAddin", null, true) + ServedAddin("FilteredAddin", Linux, false) +
                ServedAddin("GoodAddin", Windows, false) + ServedAddin("InstalledAddin", null, false), $"<Service Name=\"VantageService\" Version=\"9.0.0.0\" File=\"Svc.9.0.0.0.exe\" Hash=\"{Sha("svc")}\" />");
            Put("VantageSubscription.xml", subscription);
            Put("svc/Svc.9.0.0.0.exe", "svc");
            _registry.Set(Registry.LocalMachine, InstalledKey, "DisplayVersion", "3.0.0.0");
            var update = Root + "Update/";

            // With BypassCV set to 1, three seconds after the restart there is still no Update
            // folder.
            _registry.Set(Registry.LocalMachine, ServiceKey, "BypassCV", "1");
            Restart();
            Thread.Sleep(3000);
            Assert.False(Directory.Exists(update));

            _registry.Set(Registry.LocalMachine, ServiceKey, "BypassCV", "0");
            // InstalledAddin's version folder already holds, only its manifest is older
            Restart(prepare: () =>
            {
                InstallAddin("InstalledAddin", false);
                File.WriteAllText(Root + "Addins/InstalledAddin/AddinManifest.xml", "older manifest");
            });
            // The service file is waited for first; the assertions that follow look at the rest of
            // what the same update wrote.
            Until(() => File.Exists(update + "Svc.9.0.0.0.exe") ? update : null);
            Assert.True(File.Exists(update + "Addins/GoodAddin/GoodAddin.1.0.0.0.cab"));
            // The served subscription is stored byte for byte as subscription.xml.new.
            Assert.Equal(subscription, File.ReadAllText(update + "subscription.xml.new"));
            var cache = JObject.Parse(File.ReadAllText(Root + "etag.json"));
            Assert.Equal(subscription, (string)cache["CacheResource"]);
            // The cached entity tag must be the one the cloud server returns for the file right
            // now.
            Assert.Equal(ETagOf("VantageSubscription.xml"), (string)cache["LastEtag"]);
            Assert.True(File.Exists(update + "Addins/GoodAddin/AddinManifest.xml"));
            Assert.True(File.Exists(update + "Addins/BadHashAddin/AddinManifest.xml"));
            // an add-in whose cab does not match its hash is not taken further: no State record, as GoodAddin's
            Assert.True(File.Exists(update + "Addins/GoodAddin/State"));
            Assert.False(File.Exists(update + "Addins/BadHashAddin/State"));
            Assert.False(Directory.Exists(update + "Addins/FilteredAddin"));
            // with its folder in place, only its manifest is downloaded and it is ready to install
            Assert.Equal("ready", File.ReadAllText(update + "Addins/InstalledAddin/State"));
            Assert.False(File.Exists(update + "Addins/InstalledAddin/InstalledAddin.1.0.0.0.cab"));
        }

        [Fact]
        public void CachedSubscriptionServesWhenTheCloudAnswersNotModifiedOrUntrusted()
        {
            Put("VantageSubscription.xml", Subscription(""));
            var cached = Subscription("<Addin Name=\"CachedAddin\" />");
            var etag = new JObject { ["LastEtag"] = ETagOf("VantageSubscription.xml"), ["CacheResource"] = cached };
            Restart(prepare: () => File.WriteAllText(Root + "etag.json", etag.ToString()));
            // The server's ETag equals the seeded LastEtag, and the served body is empty, yet the
            // cached body is written out; the test name calls this the not-modified case.
            Assert.Equal(cached, Until(() => File.ReadAllText(Root + "Update/subscription.xml.new")));

            // a served copy that is not trusted leaves the cache and its entity tag as they were
            Put("VantageSubscription.xml", Subscription("").Replace("Addins", "AddinS"));
            // Deleting the earlier output before the start lets Until wait for a fresh write
            // instead of reading the old one.
            Restart(clean: false, prepare: () => File.Delete(Root + "Update/subscription.xml.new"));
            Assert.Equal(cached, Until(() => File.ReadAllText(Root + "Update/subscription.xml.new")));
            // LastEtag is still the seeded value, so the untrusted copy's tag was not stored.
            Assert.Equal((string)etag["LastEtag"], (string)JObject.Parse(File.ReadAllText(Root + "etag.json"))["LastEtag"]);
        }

        [Fact]
        public void AddinMapAtStartServesAddinsWhoseFilesMatchByNameAndContract()
        {
            // BadAddin's dll holds "code!", while its signed metadata carries the hash of "code".
            InstallAddin("GoodAddin", false);
            InstallAddin("BadAddin", true);
            File.WriteAllText(Root + "subscription.xml", Subscription("<Addin Name=\"GoodAddin\" /><Addin Name=\"BadAddin\" />"));

            // a domain of its own starts the subscription manager afresh
            var domain = AppDomain.CreateDomain("start", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // DoCallBack runs LookUpAddins inside the new domain; results come back as domain
                // data, because values set there are not visible to this domain.
                domain.DoCallBack(LookUpAddins);
                Assert.Equal("1.0.0.0", domain.GetData("GoodAddin"));
                Assert.Equal("GoodAddin", domain.GetData("GoodAddin.Contract"));
                Assert.Null(domain.GetData("BadAddin"));
                Assert.Null(domain.GetData("BadAddin.Contract"));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
            // After the lookup, BadAddin's folder is gone, while only GoodAddin resolves.
            Assert.False(Directory.Exists(Root + "Addins/BadAddin"));
        }

        /// <summary>
        /// Stores each add-in's version and the name found by its contract "&lt;name&gt;.Contract"
        /// as domain data; a missing add-in is stored as null.
        /// </summary>
        private static void LookUpAddins()
        {
            foreach (var name in new[] { "GoodAddin", "BadAddin" })
            {
                AppDomain.CurrentDomain.SetData(name, SubscriptionManager.GetAddinByName(name)?.Version);
                AppDomain.CurrentDomain.SetData(name + ".Contract", SubscriptionManager.GetAddinByContrct(name + ".Contract")?.Name);
            }
        }

        /// <summary>
        /// JSON filter rules that compare the OS variable; they are used as group and add-in
        /// filters.
        /// </summary>
        private const string Windows = "{\"==\":[{\"var\":\"OS\"},\"Windows\"]}";
        private const string Linux = "{\"==\":[{\"var\":\"OS\"},\"Linux\"]}";

        internal static string Groups(string groups)
        {
            return "<HypothesisConfiguration><HypothesisGroups>" + groups + "</HypothesisGroups></HypothesisConfiguration>";
        }

        internal static string Group(string name, string filter, params object[] choices)
        {
            // Pairs are read by index: ("left", 50, "right", 50) becomes two Choice elements.
            // Integer division drops an unpaired last argument.
            var items = string.Concat(Enumerable.Range(0, choices.Length / 2).Select(i => $"<Choice name=\"{choices[2 * i]}\" percent=\"{choices[2 * i + 1]}\" />"));
            // A null filter gives an empty CDATA section. The filter goes in CDATA, so its JSON
            // quotes need no escaping.
            return $"<HypothesisGroup name=\"{name}\"><Filter><![CDATA[{filter}]]></Filter><Choices>{items}</Choices></HypothesisGroup>";
        }

        internal static string Signed(string xml)
        {
            // Signs with the trusted test maker; SignedContentRuleTests uses TestSigning.Untrusted
            // for the opposite case.
            return TestSigning.SignXml(xml, TestSigning.Maker);
        }

        private static string Subscription(string addins, string service = "")
        {
            return Signed("<VantageSubscription>" + service + "<Addins>" + addins + "</Addins></VantageSubscription>");
        }

        internal static string Sha(string content)
        {
            using (var sha = SHA256.Create())
            {
                // BitConverter gives upper-case hex pairs joined by dashes; removing the dashes
                // leaves 64 upper-case hex digits.
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(content))).Replace("-", "");
            }
        }

        private static string Manifest(string name)
        {
            // Each manifest declares one contract named "<name>.Contract", which LookUpAddins
            // resolves.
            return Signed($"<AddinManifest Name=\"{name}\" Version=\"1.0.0.0\"><Contracts><Contract Name=\"{name}.Contract\" /></Contracts></AddinManifest>");
        }

        private string ServedAddin(string name, string filter, bool wrongHash)
        {
            var manifest = Manifest(name);
            Put($"Addins/{name}/1.0.0.0/AddinManifest.xml", manifest);
            Put($"Addins/{name}/1.0.0.0/{name}.1.0.0.0.cab", "cab of " + name);
            // When wrongHash is set, the Hash is taken from "other", so the cab's content will not
            // match. ManifestHash always matches the manifest served above.
            return $"<Addin Name=\"{name}\" Version=\"1.0.0.0\" File=\"{name}.1.0.0.0.cab\" Hash=\"{Sha(wrongHash ? "other" : "cab of " + name)}\" " +
                   $"ManifestHash=\"{Sha(manifest)}\"><Filter>{WebUtility.HtmlEncode(filter)}</Filter></Addin>";
        }

        private static void InstallAddin(string name, bool tampered)
        {
            var folder = Root + "Addins/" + name;
            Directory.CreateDirectory(Path.Combine(folder, "1.0.0.0"));
            File.WriteAllText(Path.Combine(folder, "AddinManifest.xml"), Manifest(name));
            // The signed metadata records the hash of "code" for the dll; a tampered dll holds
            // other content, so its hash no longer matches.
            File.WriteAllText(Path.Combine(folder, "1.0.0.0", "PackageMetaData.xml"), Signed(
                $"<PackageMetadata><Assemblies><Assembly Name=\"{name}.dll\" Hash=\"{Sha("code")}\" /></Assemblies></PackageMetadata>"));
            File.WriteAllText(Path.Combine(folder, "1.0.0.0", name + ".dll"), tampered ? "code!" : "code");
        }

        private void Put(string relative, string content)
        {
            var path = Path.Combine(_cloud, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
        }

        private string ETagOf(string relative)
        {
            // Fetches the file only to read the ETag header the cloud server sends with it.
            using (var client = new WebClient())
            {
                client.DownloadString(_url + "/" + relative);
                return client.ResponseHeaders["ETag"];
            }
        }

        /// <summary>
        /// prepare runs while the service is stopped and after the optional cleanup, so the files
        /// it writes are in place before the service starts.
        /// </summary>
        private void Restart(bool clean = true, Action prepare = null)
        {
            _service.Stop();
            if (clean)
            {
                Clean();
            }
            prepare?.Invoke();
            _service.Start();
        }

        private static void Clean()
        {
            foreach (var file in new[] { "SystemData/Hypothesis/hypothesis.config", "etag.json", "subscription.xml" })
            {
                // Files that are already missing raise no error, so Clean can run before any test
                // has written them.
                File.Delete(Root + file);
            }
            // Only folders that exist are deleted; the add-in folders in this list are the ones
            // these tests create.
            foreach (var folder in new[] { "Update", "Addins/GoodAddin", "Addins/BadAddin", "Addins/InstalledAddin" }.Select(f => Root + f).Where(Directory.Exists))
            {
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// Tries up to 100 times, 200 ms apart, about 20 s, until the probe returns a value that is
        /// not null. Any exception counts as not ready yet.
        /// </summary>
        private static T Until<T>(Func<T> probe) where T : class
        {
            for (var tries = 0; tries < 100; tries++)
            {
                try
                {
                    var value = probe();
                    if (value != null)
                    {
                        return value;
                    }
                }
                catch (Exception)
                {
                    // not written yet
                }
                Thread.Sleep(200);
            }
            throw new TimeoutException("the service did not write what was awaited");
        }
    }

    /// <summary>
    /// Calls the validation, dice and diff code directly. Signed, Sha, Groups and Group come from
    /// SignedContentTests through the using static directive.
    /// </summary>
    public class SignedContentRuleTests
    {
        [Fact]
        public void XmlIsTrustedOnlyWhenItsSignatureHoldsUnderATrustedRoot()
        {
            const string xml = "<Doc><Item>value</Item></Doc>";
            var signed = Signed(xml);
            // The error text is passed as the assertion message, so a failure shows why the
            // signature was refused.
            Assert.True(CvHelper.IsXmlStringTrusted(signed, out var error), error);
            Assert.False(CvHelper.IsXmlStringTrusted(signed.Replace("value", "valuf"), out _));
            // A valid signature from a maker outside the trusted root is refused.
            Assert.False(CvHelper.IsXmlStringTrusted(TestSigning.SignXml(xml, TestSigning.Untrusted), out _));
            // Unsigned XML is never trusted.
            Assert.False(CvHelper.IsXmlStringTrusted(xml, out _));
        }

        [Fact]
        public void FileHashIsTheSha256OfTheContent()
        {
            var path = Path.GetTempFileName();
            File.WriteAllText(path, "content");
            // Sha gives upper-case hex; passing it in lower case shows the comparison accepts
            // lower case.
            Assert.True(CvHelper.CheckFileHash(path, Sha("content").ToLowerInvariant()));
            Assert.False(CvHelper.CheckFileHash(path, Sha("other")));
            File.Delete(path);
            // Once the file is deleted, the check returns false.
            Assert.False(CvHelper.CheckFileHash(path, Sha("content")));
        }

        [Fact]
        public void DiceRollsAFullChoiceAndKeepsAChoiceThatDidNotShrink()
        {
            var config = new DiceConfig(100);
            config.AddChoice("all", 100);
            // With one choice holding all 100 percent, the roll can only give "all".
            Assert.Equal("all", Dice.Roll(config));
            // With the second value equal to or above the first, no update is wanted; when it
            // drops to zero, an update is.
            Assert.False(Dice.ShouldIUpdate(50, 50));
            Assert.False(Dice.ShouldIUpdate(50, 70));
            Assert.True(Dice.ShouldIUpdate(50, 0));
        }

        [Fact]
        public void DiffSortsGroupsAndChoicesByTheirChange()
        {
            var old = HypothesisConfiguration.FromXml(Groups(Group("Kept", null, "a", 100) +
                Group("Changed", null, "x", 40, "y", 30, "z", 30) + Group("Dropped", null, "d", 100)));
            var now = HypothesisConfiguration.FromXml(Groups(Group("Kept", null, "a", 100) +
                Group("Changed", null, "x", 60, "y", 20, "w", 20) + Group("Added", null, "n", 100)));
            // The new configuration comes first, the old one second. Kept is unchanged, Dropped
            // exists only in the old one, Added only in the new one, and Changed is in both with
            // different choices.
            var groups = HypothesisDiff.Diff(now, old);
            Assert.Equal(new[] { "Added" }, groups.InsertedGroups);
            Assert.Equal(new[] { "Dropped" }, groups.RemovededGroups);
            Assert.Equal(new[] { "Changed" }, groups.ModifiedGroups);

            // In Changed, x goes from 40 to 60 and y from 30 to 20, z exists only in the old
            // group, and w only in the new one.
            var choices = ChoiceDiff.Diff(now.Groups["Changed"], old.Groups["Changed"]);
            Assert.Equal(new[] { "w" }, choices.InsertedChoices);
            Assert.Equal(new[] { "z" }, choices.RemovedChoices);
            Assert.Equal(new[] { "x" }, choices.IncreasedChoices);
            Assert.Equal(new[] { "y" }, choices.DecreasedChoices);
            Assert.Equal(new[] { "a" }, ChoiceDiff.Diff(now.Groups["Kept"], old.Groups["Kept"]).UntouchedChoices);
        }
    }
}
