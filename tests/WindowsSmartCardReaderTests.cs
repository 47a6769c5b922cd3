/*
 * Drives WindowsSmartCardReader against readers kept as files in a temporary folder named by
 * WINSCARD_READERS. Creating or deleting a file plugs or unplugs a reader, and its text is the
 * card's ATR in hex, where empty means no card. The test class implements IWindowsSmartCardReader
 * itself, so COM callbacks and .NET events land in one queue as text, and the tests take them in
 * order with a timeout. Separate tests cover decoding an ATR into a card code, including a format
 * that needs bit positions from the registry.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using ToolsF.Classes.WindowsSmartCard;
using Xunit;

namespace ToolsF.Tests
{
    /// <summary>
    /// Runs on the winscard.dll stand-in (stubs/winscard): the readers are the files of the folder WINSCARD_READERS.
    /// </summary>
    public class WindowsSmartCardReaderTests : IDisposable, IWindowsSmartCardReader
    {
        /// <summary>
        /// A unique folder per test instance keeps repeated or parallel runs from sharing readers.
        /// </summary>
        readonly string readers = Path.Combine(Path.GetTempPath(), "toolsf-readers-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Events are queued as short strings in the order they are raised, and the expected
        /// strings in the tests depend on exactly this format.
        /// </summary>
        readonly BlockingCollection<string> events = new BlockingCollection<string>();
        readonly WindowsSmartCardReader reader = new WindowsSmartCardReader();

        public WindowsSmartCardReaderTests()
        {
            Directory.CreateDirectory(readers);
            // This must be set before Initialize. The test that clears it expects Initialize to
            // fail with SCARD_E_NO_SERVICE.
            Environment.SetEnvironmentVariable("WINSCARD_READERS", readers);
            reader.SmartCardReaderChange += (sender, e) => events.Add($".NET {e.EventType} {e.ReaderName}");
            reader.SmartCardReaderCodeSubscribe += (sender, e) => events.Add($".NET {e.EventType} {e.ReaderName} {e.Code}");
            reader.SmartCardReaderChangeCOM += SmartCardReaderChangeCOM;
            reader.SmartCardReaderCodeSubscribeCOM += SmartCardReaderCodeSubscribeCOM;
        }

        public void Dispose()
        {
            reader.Dispose();
            // The pause gives the disposed reader time to stop before the folder it reads is
            // deleted.
            Thread.Sleep(300);
            Directory.Delete(readers, true);
        }

        public void SmartCardReaderChangeCOM(int eventType, string readerName, string detailsXml)
        {
            events.Add($"COM {eventType} {readerName}");
        }

        public void SmartCardReaderCodeSubscribeCOM(int eventType, string readerName, string code, string detailsXml)
        {
            events.Add($"COM {eventType} {readerName} {code}");
        }

        void Write(string readerName, string atr)
        {
            File.WriteAllText(Path.Combine(readers, readerName), atr);
        }

        /// <summary>
        /// Returns null when nothing arrives within the timeout, which the detach test uses to
        /// assert silence.
        /// </summary>
        string NextEvent(int milliseconds = 5000)
        {
            string next;
            return events.TryTake(out next, milliseconds) ? next : null;
        }

        /// <summary>
        /// Initialize must come before AttachToReader, or attaching throws. The 500 ms pause lets
        /// watching start before the test changes any file.
        /// </summary>
        void Watch(string readerName)
        {
            reader.Initialize();
            reader.AttachToReader(readerName);
            Thread.Sleep(500);
        }

        [Fact]
        public void CardOnAndOffWatchedReader_RaisesConnectAndDisconnectWithCode()
        {
            Write("Connect", "");
            Watch("Connect");

            Write("Connect", "3B0514001234AB");
            // Each change raises the .NET event before the COM one. The COM event type is 0 for
            // connect and 1 for disconnect, and the disconnect still carries the last card code.
            Assert.Equal(".NET SmartCardConnect Connect 1234AB", NextEvent());
            Assert.Equal("COM 0 Connect 1234AB", NextEvent());

            Write("Connect", "");
            Assert.Equal(".NET SmartCardDisconnect Connect 1234AB", NextEvent());
            Assert.Equal("COM 1 Connect 1234AB", NextEvent());
        }

        [Fact]
        public void PluggingAndUnpluggingReader_RaisesAttachAndDetach()
        {
            // Watching AllReadersName reports readers being added and removed, not card changes.
            Watch(WindowsSmartCardReader.AllReadersName);

            Write("Plugged", "");
            Assert.Equal(".NET Attach Plugged", NextEvent());
            Assert.Equal("COM 0 Plugged", NextEvent());

            File.Delete(Path.Combine(readers, "Plugged"));
            Assert.Equal(".NET Detach Plugged", NextEvent());
            Assert.Equal("COM 1 Plugged", NextEvent());
        }

        [Fact]
        public void InstanceInitializedWhileAnEventIsRaised_OtherInstancesStillGetIt()
        {
            var raising = new ManualResetEventSlim();
            // This handler blocks raising for a second. The late instance is initialized during
            // that time, and the other instance must still receive the Attach event afterwards.
            reader.SmartCardReaderChange += (sender, e) => { raising.Set(); Thread.Sleep(1000); };
            using (var other = new WindowsSmartCardReader())
            using (var late = new WindowsSmartCardReader())
            {
                other.SmartCardReaderChange += (sender, e) => events.Add($"other {e.EventType} {e.ReaderName}");
                Watch(WindowsSmartCardReader.AllReadersName);
                other.Initialize();

                Write("Plugged", "");
                Assert.True(raising.Wait(5000));
                late.Initialize();

                Assert.Equal(".NET Attach Plugged", NextEvent());
                Assert.Equal("COM 0 Plugged", NextEvent());
                Assert.Equal("other Attach Plugged", NextEvent());
            }
        }

        [Fact]
        public void DetachFromReader_StopsItsCardEvents()
        {
            Write("Detached", "");
            Watch("Detached");

            reader.DetachFromReader("Detached");
            Write("Detached", "3B0514001234AB");

            // Once the reader is detached, inserting a card must produce no event within 1.5
            // seconds.
            Assert.Null(NextEvent(1500));
        }

        [Fact]
        public void GetSmartCardReadersList_ListsTheFolder()
        {
            Assert.Empty(reader.GetSmartCardReadersList());
            Write("First", "");
            Write("Second", "3B0514001234AB");

            // The list follows the folder's files, whether or not a card is present.
            Assert.Equal(new[] { "First", "Second" }, reader.GetSmartCardReadersList().OrderBy(x => x));
        }

        [Fact]
        public void InitializeWithoutService_AndAttachBeforeInitialize_Throw()
        {
            Assert.Contains("Nebola volaná inicializácia", Assert.Throws<Exception>(() => reader.AttachToReader("A")).Message);

            Environment.SetEnvironmentVariable("WINSCARD_READERS", null);
            Assert.Contains("SCARD_E_NO_SERVICE", Assert.Throws<Exception>(() => reader.Initialize()).Message);
            Assert.False(reader.Initialized);
        }

        /// <summary>
        /// Converts the hex two characters per byte, so an empty string gives an empty array. A
        /// format failure returns the exception's message, letting one theory compare both codes
        /// and errors.
        /// </summary>
        static string Decode(string atrHex)
        {
            var atr = Enumerable.Range(0, atrHex.Length / 2).Select(i => Convert.ToByte(atrHex.Substring(i * 2, 2), 16)).ToArray();
            var errorMsg = "";
            try
            {
                return new WindowsSmartCardReader.WindowsSmartCardWrapper().GetCardCodeFromATR(atr, true, ref errorMsg);
            }
            catch (SCCodeFormatExceptionException ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Each row pairs an ATR in hex with either the expected code or the start of the expected
        /// error message. StartsWith means only the leading text of longer messages is checked.
        /// </summary>
        [Theory]
        [InlineData("3B05000002468A", "9029")]
        [InlineData("3B0601F1F2C1C2C3", "C1C2C3")]
        [InlineData("3B0702112233445566", "112233445566")]
        [InlineData("3B0704112233445566", "445566")]
        [InlineData("3B0514001234AB", "1234AB")]
        [InlineData("3B0764F1F2C1C2C3C4", "C1C2C3C4")]
        [InlineData("3B0614001234ABCD", "Kód snímača nemá správny počet bytov 7.")]
        [InlineData("3B0614001234AB", "Kód snímača nemá správny počet bytov 6.")]
        [InlineData("3C0514001234AB", "Snímač neodpovedal správne (prvým znak má byť 3B).")]
        [InlineData("3B0599001234AB", "Nepodarilo sa rozkódovať kód karty. Pre kódovanie")]
        [InlineData("3B051400000000", "Nepodarilo sa rozkódovať číslo karty.")]
        [InlineData("", "Nepodarilo sa načítať kód karty.")]
        public void GetCardCodeFromATR_DecodesEachFormatOrSaysWhyNot(string atrHex, string expected)
        {
            Assert.StartsWith(expected, Decode(atrHex));
        }

        [Fact]
        public void GetCardCodeFromATR_FFFormat_NeedsBitPositionsInRegistry()
        {
            // Mono's registry is pointed inside the per-test folder, so the keys written here are
            // deleted with it. The same ATR fails to decode before StartBit and BitLength exist
            // under subkeys A and B, and decodes once they do.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(readers, "registry"));
            Assert.StartsWith("Nie je možné rozkódovať kód karty", Decode("3B06FF123456789A"));

            foreach (var part in new[] { new[] { "A", "1", "8" }, new[] { "B", "9", "16" } })
                using (var key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\CardMan\CustomProxFormat\" + part[0]))
                {
                    key.SetValue("StartBit", int.Parse(part[1]));
                    key.SetValue("BitLength", int.Parse(part[2]));
                }
            Assert.Equal("5678", Decode("3B06FF123456789A"));
        }
    }
}
