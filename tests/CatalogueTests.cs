/*
 * Exercises catalogue loading without a UI. Each test writes its input into a fresh temporary
 * folder, calls the parser, checker, firmware list reader, HTTP getter or zip extractor, and
 * asserts on the result. The JSON tests share one family template whose rcf list each test fills
 * in and parse it through Parse. Some of them set a family id before calling Check. The XML test
 * writes into the static GlobalVariables firmware fields, so its asserts read state that outlives
 * the call.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using TALTEVAN.APIInteraction;
using Xunit;

namespace TALTEVAN.Tests
{
    /// <summary>
    /// The pieces of the catalogue and firmware download, and of the catalogue restore, that run
    /// without WPF.
    /// </summary>
    public class CatalogueTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own random folder
        /// under the temp path. The constructor creates it, and Dispose removes it with all its
        /// content.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public CatalogueTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Writes the JSON to info.json in the test folder and parses it. If parsing fails, the
        /// test fails with the parser's own message.
        /// </summary>
        private Catalogue Parse(string json)
        {
            string path = Path.Combine(folder, "info.json");
            File.WriteAllText(path, json);
            Catalogue catalogue;
            string message;
            Assert.True(CatalogueOperations.TryParseInfoJsonFile(path, true, out catalogue, out message), message);
            return catalogue;
        }

        /// <summary>
        /// Single-quoted JSON with one subfamily. Model A has config as an empty array, and model B
        /// has it as an object mapping key 78 to 12. Each test replaces RCFS with the rcf entries
        /// it needs.
        /// </summary>
        private const string Family8192 =
            "{'family':{'name':'IR','picVersion':'3.10','picUrl':'u','hash':'h','subfamilies':[" +
            "{'id':1,'name':'S','models':[{'id':1,'name':'A','config':[]},{'id':2,'name':'B','config':{'78':12}}]}]}," +
            "'rcf':[RCFS]}";

        [Fact]
        public void InfoJsonReadsConfigAsObjectOrEmptyArray()
        {
            Catalogue catalogue = Parse(Family8192.Replace("RCFS", ""));

            Assert.Empty(catalogue.family.subfamilies[0].models[0].config);
            Assert.Equal(12, catalogue.family.subfamilies[0].models[1].config[78]);
        }

        [Fact]
        public void TryParseInfoJsonFileFailsWithAMessageOnBadJson()
        {
            string path = Path.Combine(folder, "bad.json");
            File.WriteAllText(path, "{'family':");
            Catalogue catalogue;
            string message;

            Assert.False(CatalogueOperations.TryParseInfoJsonFile(path, true, out catalogue, out message));
            // The failure message names the file that could not be parsed.
            Assert.Contains(path, message);
        }

        [Fact]
        public void CheckOfTheIrFamilyNeedsEveryRcfItsModelsUse()
        {
            // Model A has no key 78, so it asks for RCF 0.
            Catalogue missing = Parse(Family8192.Replace("RCFS", "{'id':0}"));
            missing.setFamilyID(8192);
            string message;
            // Check reports a model whose RCF is missing by subfamily and model names with their
            // ids: here model B, id 2 in subfamily 1, uses RCF 12.
            Assert.False(missing.Check(out message, false));
            Assert.Equal("Undefined RCF12, used by 'S | B' (1:2)", message);

            Catalogue complete = Parse(Family8192.Replace("RCFS", "{'id':0},{'id':12}"));
            complete.setFamilyID(8192);
            Assert.True(complete.Check(out message, false));
            Assert.Equal("ok", message);
            // picVersion 3.10 becomes 3*256+10 = 778, one byte per part, which is why 3.256 is
            // rejected in the next test.
            Assert.Equal(778, complete.family.picVersionAsInt);
        }

        [Fact]
        public void CheckRejectsAPicVersionPartAboveAByte()
        {
            Catalogue catalogue = Parse(Family8192.Replace("RCFS", "").Replace("3.10", "3.256"));
            string message;

            Assert.False(catalogue.Check(out message, false));
            Assert.Equal("Error checking 'family'!\nWrong 'picVersion'", message);
        }

        [Fact]
        public void ParseInfoXmlFillsTheFirmwaresAndReplacesTheLists()
        {
            string path = Path.Combine(folder, "info.xml");
            File.WriteAllText(path,
                "<Firmwares>" +
                "<RuntimeFW Version='1.5' Flash0URL='http://h/r0.bin' Flash1URL='http://h/r1.bin'/>" +
                "<ConfigFW Version='2.1' Flash0URL='http://h/c0.bin' Flash1URL='http://h/c1.bin'/>" +
                "<SecondGenFW Family='1280' Description='AC' VersionRUN='3.0' VersionCFG='3.1' VersionWLAN='1.2' VersionPIC='4.1' FlashURL='http://h/a.bin' WLANFlashURL='http://h/w2.bin'/>" +
                "<ThirdGenFW Family='8192' Description='IR' VersionAPP='5.0' VersionWLAN='1.3' VersionPIC='4.2' FlashURL='http://h/i.bin' WLANFlashURL='http://h/w3.bin'/>" +
                "</Firmwares>");
            string message;

            // Parsing twice and still finding a single entry in each list shows the lists are
            // replaced, not appended to.
            Assert.True(CatalogueOperations.parseInfoXml(path, out message), message);
            Assert.True(CatalogueOperations.parseInfoXml(path, out message), message);

            Assert.Equal("1.5", GlobalVariables.RuntimeFW.Version);
            Assert.Equal("http://h/c1.bin", GlobalVariables.ConfigFW.Flash1URL);
            GSFirmwareSecond second = Assert.Single(GlobalVariables.SecondGenFW);
            Assert.Equal(1280, second.Family);
            Assert.Equal("3.1", second.VersionCFG);
            Assert.Equal("http://h/w2.bin", second.WLANFlashURL);
            GSFirmwareThird third = Assert.Single(GlobalVariables.ThirdGenFW);
            Assert.Equal(8192, third.Family);
            Assert.Equal("5.0", third.VersionAPP);

            // A RuntimeFW element without attributes makes parsing fail, and the lists from the
            // previous good parse stay as they were.
            File.WriteAllText(path, "<Firmwares><RuntimeFW/></Firmwares>");
            Assert.False(CatalogueOperations.parseInfoXml(path, out message));
            Assert.Single(GlobalVariables.SecondGenFW);
        }

        [Fact]
        public void HttpGetToAClosedPortFailsWithTheResourceMessage()
        {
            // Binding to port 0 lets the system pick a free port. Stopping the listener right away
            // leaves nothing listening on it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            byte[] file;
            string message;

            Assert.False(new Http("test").Get("http://127.0.0.1:" + port + "/info.xml", out file, out message));
            // The failure message begins with the URL that was requested.
            Assert.StartsWith("Error while accessing 'http://127.0.0.1:" + port + "/info.xml'", message);
        }

        [Fact]
        public void DecompressToDirectoryReplacesExistingFiles()
        {
            string store = Path.Combine(folder, "store");
            // Seeds a stale file at a path the archive also writes, so extraction must overwrite
            // it rather than fail or skip it.
            Directory.CreateDirectory(Path.Combine(store, "2000"));
            File.WriteAllText(Path.Combine(store, "2000", "info.json"), "old");
            string image = Path.Combine(folder, "image.zip");
            using (ZipArchive zip = ZipFile.Open(image, ZipArchiveMode.Create))
            {
                using (StreamWriter writer = new StreamWriter(zip.CreateEntry("2000/info.json").Open()))
                    writer.Write("new");
                using (StreamWriter writer = new StreamWriter(zip.CreateEntry("0500/pic.bin").Open()))
                    writer.Write("pic");
            }

            // Entries keep their folder prefixes, so 0500 is created as a new subfolder while 2000
            // already exists.
            Compression.DecompressToDirectory(image, store);

            Assert.Equal("new", File.ReadAllText(Path.Combine(store, "2000", "info.json")));
            Assert.Equal("pic", File.ReadAllText(Path.Combine(store, "0500", "pic.bin")));
        }
    }
}
