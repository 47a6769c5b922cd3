using System;
using ToolsF.Classes;
using ToolsF.Classes.WindowsSmartCard;

namespace ToolsF.Example
{
    /// <summary>
    /// Hrá úlohu programu vo Visual FoxPro: vytvorí triedy ToolsF a volá ich tak, ako ich FoxPro volá cez COM.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            try
            {
                if (args.Length == 8 && args[0] == "mail")
                {
                    // Argument order follows the usage text: subject, body, to, bcc, html, from,
                    // attachments. bool.Parse accepts only "true"/"false", so anything else ends
                    // with exit code 1.
                    Console.WriteLine(new SmtpClient().SendMail(args[1], args[2], args[3], args[4], bool.Parse(args[5]), args[6], args[7]));
                    return 0;
                }
                if ((args.Length == 1 || args.Length == 2) && args[0] == "cards")
                {
                    // Without a reader name, the session falls back to
                    // WindowsSmartCardReader.AllReadersName.
                    Cards(args.Length == 2 ? args[1] : WindowsSmartCardReader.AllReadersName);
                    return 0;
                }
                Console.WriteLine("Použitie: mail SUBJECT BODY TO BCC HTML FROM ATTACHMENTS | cards [READER]");
                return 2;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return 1;
            }
        }

        static void Cards(string readerName)
        {
            using (var reader = new WindowsSmartCardReader())
            {
                Console.WriteLine("Čítačky: " + string.Join(", ", reader.GetSmartCardReadersList()));
                var sink = new FoxSink();
                // Handlers are subscribed before Initialize and AttachToReader, so any event
                // raised from those calls already has listeners.
                reader.SmartCardReaderChange += (sender, e) => Console.WriteLine($".NET {e.EventType} {e.ReaderName}");
                reader.SmartCardReaderCodeSubscribe += (sender, e) => Console.WriteLine($".NET {e.EventType} {e.ReaderName} {e.Code}");
                reader.SmartCardReaderChangeCOM += sink.SmartCardReaderChangeCOM;
                reader.SmartCardReaderCodeSubscribeCOM += sink.SmartCardReaderCodeSubscribeCOM;
                reader.Initialize();
                reader.AttachToReader(readerName);
                string line;
                // The loop ends on end of input or a trimmed "quit", and the using block then
                // disposes the reader.
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    // Splitting into at most two parts keeps reader names with spaces whole, e.g.
                    // "attach ACS ACR 1" gives ["attach", "ACS ACR 1"].
                    var words = line.Trim().Split(new[] { ' ' }, 2);
                    try
                    {
                        if (words[0] == "attach" && words.Length == 2)
                            reader.AttachToReader(words[1]);
                        else if (words[0] == "detach" && words.Length == 2)
                            reader.DetachFromReader(words[1]);
                        else if (words[0] != "")
                            Console.WriteLine("Príkazy: attach NAME | detach NAME | quit");
                    }
                    catch (Exception ex)
                    {
                        // A failed command is only printed, and the loop keeps reading.
                        Console.WriteLine(ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Odberateľ COM udalostí, ako ho FoxPro pripojí cez EVENTHANDLER.
        /// </summary>
        class FoxSink : IWindowsSmartCardReader
        {
            public void SmartCardReaderChangeCOM(int eventType, string readerName, string detailsXml)
            {
                // The int is cast back to the enum for display; an undefined value prints as a
                // number.
                Console.WriteLine($"COM {(SmartCardReaderChangeType)eventType} {readerName}");
            }

            public void SmartCardReaderCodeSubscribeCOM(int eventType, string readerName, string code, string detailsXml)
            {
                Console.WriteLine($"COM {(SmartCardReaderCodeSubscribeEventType)eventType} {readerName} {code}");
            }
        }
    }
}
