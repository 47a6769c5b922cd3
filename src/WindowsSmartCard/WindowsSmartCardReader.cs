/*
 * Watches Windows smart card readers through winscard.dll and raises events on every live instance
 * when a reader appears or disappears and when a card code is read or removed. Instances register
 * in a shared static list guarded by one static lock. The first Initialize loads the reader list
 * and starts a plug-and-play watcher thread. AttachToReader and DetachFromReader then start or
 * abort per-reader threads so that at most one thread runs for each reader name that any instance
 * subscribed to, with "*" meaning every known reader. Each reader thread blocks in
 * SCardGetStatusChange, turns the card's ATR into a code with GetCardCodeFromATR, and compares it
 * with the last code stored per reader to raise connect and disconnect events. Dispose unregisters
 * the instance and, once none remain, aborts all threads and clears the reader list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Text;
using System.Linq;
using System.Text;
using System.Linq.Expressions;
using System.Windows.Forms;
using ToolsF.Classes.WindowsSmartCard;
using System.Runtime.InteropServices;

namespace ToolsF.Classes.WindowsSmartCard
{
    /// <summary>
    /// Čítačka čipových kariet
    /// </summary>
    [
        ProgId("Kelp.ToolsF.WindowsSmartCardReader"),
        ClassInterface(ClassInterfaceType.AutoDual),
        System.Runtime.InteropServices.Guid("418513a8-d4f2-49de-90cb-d3baf959114c"),
        ComSourceInterfaces(typeof(IWindowsSmartCardReader))
    ]
    [ComVisible(true)]
    public class WindowsSmartCardReader
        :
        BaseEmbedded,
        IDisposable
    {
        /// <summary>
        /// Trace source name for the static thread code, which has no instance to log through, so
        /// it passes this name to WriteEx and LogEvent.
        /// </summary>
        public const string SCTraceSourceName = "ToolsF";
        /// <summary>
        /// Subscription wildcard. CheckSmartCardThreadsState expands it to every name in
        /// SmartCardReaders, and OnSmartCardReaderCodeSubscribe lets code events for any reader
        /// through to an instance that holds it.
        /// </summary>
        public const string AllReadersName = "*";

        /// <summary>
        /// The constructor only hooks application exit so Dispose still runs if the host never
        /// calls it. Initialize must still be called before AttachToReader or DetachFromReader.
        /// </summary>
        public WindowsSmartCardReader()
        {
            Application.ApplicationExit += new EventHandler(Application_ApplicationExit);
        }

        private void Application_ApplicationExit(object sender, EventArgs e)
        {
            Dispose();
        }


        #region public static properties

        /// <summary>
        /// Both watcher loops poll this count and return when it reaches zero, so it also decides
        /// when the background threads stop.
        /// </summary>
        public static int AliveInstancesCount
        {
            get
            {
                return AliveInstances.Count;
            }
        }
        /// <summary>
        /// Instances between Initialize and Dispose. Events are raised by iterating this list, and
        /// it is only changed while LastSubscribedCodeLock is held.
        /// </summary>
        private static List<WindowsSmartCardReader> aliveInstances = new List<WindowsSmartCardReader>();
        public static List<WindowsSmartCardReader> AliveInstances
        {
            get
            {
                // The setter accepts null, so the getter recreates an empty list instead of
                // letting callers see null.
                if (aliveInstances == null)
                    aliveInstances = new List<WindowsSmartCardReader>();
                return aliveInstances;
            }
            set { aliveInstances = value; }
        }

        /// <summary>
        /// Last known reader names. The first Initialize fills it, the plug-and-play thread
        /// replaces it after every change, and the final Dispose sets it to null, after which the
        /// getter hands out a new empty list.
        /// </summary>
        private static List<string> smartCardReaders = null;
        public static List<string> SmartCardReaders
        {
            get
            {
                if (smartCardReaders == null)
                    smartCardReaders = new List<string>();
                return smartCardReaders;
            }
            set { smartCardReaders = value; }
        }
        #endregion

        #region public properties

        /// <summary>
        /// Reader names (or "*") this instance wants card code events for. The union of these lists
        /// over all instances decides which reader threads must run.
        /// </summary>
        private List<string> subscribedReadersList;
        public List<string> SubscribedReadersList
        {
            get
            {
                if (subscribedReadersList == null)
                    subscribedReadersList = new List<string>();
                return subscribedReadersList;
            }
            set { subscribedReadersList = value; }
        }

        /// <summary>
        /// One static monitor guards AliveInstances, Threads, LastSubscribedCode and the
        /// subscription lists. Event handlers are invoked while it is held; monitors are reentrant,
        /// so a handler on the raising thread can call AttachToReader, but one that waits on
        /// another thread needing this lock would block.
        /// </summary>
        private static object lastSubscribedCodeLock = new object();
        public static object LastSubscribedCodeLock
        {
            get { return lastSubscribedCodeLock; }
            set { lastSubscribedCodeLock = value; }
        }

        /// <summary>
        /// Last card code seen on a reader. An entry whose Code is null or empty means no card is
        /// currently reported for that reader.
        /// </summary>
        private class LastSubscribedCodeDef
        {
            public string Code { get; set; }
            private DateTime lastSubscribeTime = DateTime.MinValue;
            public DateTime LastSubscribeTime
            {
                get { return lastSubscribeTime; }
                set { lastSubscribeTime = value; }
            }
        }


        /// <summary>
        /// Keyed by reader name. The watcher threads write it under LastSubscribedCodeLock, and a
        /// detach or card removal stores an empty entry rather than deleting the key.
        /// </summary>
        private static Dictionary<string, LastSubscribedCodeDef> lastSubscribedCode = new Dictionary<string, LastSubscribedCodeDef>();
        private static Dictionary<string, LastSubscribedCodeDef> LastSubscribedCode
        {
            get { return lastSubscribedCode; }
            set { lastSubscribedCode = value; }
        }

        /// <summary>
        /// Control block shared between one watcher thread and the code that pauses, resumes or
        /// aborts it. The thread receives it as its start argument.
        /// </summary>
        private class SmartCardControlThreadOptions
        {
            public SmartCardControlThreadOptions()
            {
                // Created unsignalled, so a paused thread blocks in WaitOne until Resume sets it.
                // Auto reset releases one wait per Set.
                this.ResumeArs = new System.Threading.AutoResetEvent(false);
            }
            public string ReaderName { get; set; }
            public System.Threading.Thread Thread { get; set; }
            public System.Threading.AutoResetEvent ResumeArs { get; set; }
            public bool IsPaused { get; set; }
            public bool IsAborted { get; set; }
            /// <summary>
            /// Context the thread currently holds, kept here so Abort can release it from another
            /// thread. It is zero between a failure and the next EstablishContext.
            /// </summary>
            public IntPtr CurrentContext { get; set; }

            /// <summary>
            /// Only sets a flag. The thread checks it at the top of its loop, so the pause takes
            /// effect after the current status wait returns.
            /// </summary>
            internal void Pause()
            {
                this.IsPaused = true;
            }
            /// <summary>
            /// Clears the flag before signalling, so the released thread does not pause again on
            /// its next pass.
            /// </summary>
            internal void Resume()
            {
                this.IsPaused = false;
                ResumeArs.Set();
            }
            /// <summary>
            /// Sets the flag first, so a thread that reaches its loop check returns on its own. It
            /// then releases the context and calls Thread.Abort, whose ThreadAbortException both
            /// thread loops catch and turn into a return.
            /// </summary>
            internal void Abort()
            {
                this.IsAborted = true;
                if (CurrentContext != IntPtr.Zero)
                {
                    new WindowsSmartCardWrapper().DisconnectContext(CurrentContext);
                }
                if (Thread != null)
                {
                    Thread.Abort();
                }
            }
        }

        #endregion

        #region private static nonpublic properties

        /// <summary>
        /// Per-reader threads, at most one per reader name. The list is null until the first
        /// Initialize and again after the last Dispose.
        /// </summary>
        static List<SmartCardControlThreadOptions> threads;
        static List<SmartCardControlThreadOptions> Threads
        {
            get { return threads; }
            set { threads = value; }
        }

        /// <summary>
        /// Plug-and-play watcher started by the first Initialize and aborted by the last Dispose.
        /// </summary>
        private static SmartCardControlThreadOptions MainControlThread { get; set; }
        #endregion

        #region public methods

        #region IDisposable

        /// <summary>
        /// True between Initialize and Dispose. It makes a second Initialize a no-op and lets
        /// CheckInitialize reject Attach and Detach calls made before Initialize.
        /// </summary>
        public bool Initialized { get; set; }

        /// <summary>
        /// Unregisters this instance. The last instance tears down all shared threads; otherwise
        /// threads are recomputed so readers that only this instance subscribed to lose their
        /// thread.
        /// </summary>
        public void Dispose()
        {
            try
            {
                // Removing a fresh delegate works because delegate equality compares target and
                // method, so this unhooks the handler added in the constructor.
                Application.ApplicationExit -= new EventHandler(Application_ApplicationExit);
                lock (LastSubscribedCodeLock)
                {
                    AliveInstances.Remove(this);
                    Initialized = false;

                    // Runs after this instance is removed, so zero means it was the last one and
                    // all shared state is dropped.
                    if (AliveInstancesCount == 0)
                    {
                        if (Threads != null)
                            foreach (var item in Threads)
                            {
                                try
                                {
                                    // Errors from one Abort are swallowed so the remaining threads
                                    // are still aborted.
                                    item.Abort();
                                }
                                catch (Exception)
                                {
                                }
                            }
                        Threads = null;
                        if (MainControlThread != null)
                        {
                            MainControlThread.Abort();
                            MainControlThread = null;
                        }
                        // Cleared so the next first Initialize reloads the reader list from the
                        // service.
                        SmartCardReaders = null;
                    }
                    else
                    {
                        // With instances left, threads are recomputed from the remaining
                        // subscriptions, and threads only this instance needed are aborted.
                        CheckSmartCardThreadsState();
                    }
                }
            }
            catch (Exception ex)
            {
                this.ThrowEx(ex);
            }
        }
        #endregion

        /// <summary>
        /// Initializes smart card reader.
        /// Delegates (and COM interface delegates) must be subscribed.
        /// If reader names are empty, the certain threads are not started. 
        /// </summary>
        public void Initialize()
        {
            // A second call on an initialized instance does nothing, which keeps the instance from
            // being added to AliveInstances twice.
            if (this.Initialized)
                return;

            lock (LastSubscribedCodeLock)
            {
                // Only the first live instance does the global setup. Later instances just join
                // AliveInstances and reuse the running threads.
                if (AliveInstancesCount == 0)
                {
                    var cardReader = new WindowsSmartCardWrapper();
                    IntPtr hContext = IntPtr.Zero;
                    try
                    {
                        hContext = cardReader.EstablishContext();
                        SmartCardReaders = cardReader.GetSmartCardReadersList(hContext);
                    }
                    catch (Exception ex)
                    {
                        this.ThrowEx(ex);
                    }
                    finally
                    {
                        // Runs even when EstablishContext threw, in which case IntPtr.Zero is
                        // released.
                        cardReader.ReleaseContext(hContext);
                    }
                    // The instance is added before the watcher starts, so AliveInstancesCount is
                    // nonzero when the thread first checks it; otherwise the thread would return
                    // at once.
                    AliveInstances.Add(this);

                    // Starts empty. Per-reader threads are only created later, when AttachToReader
                    // calls CheckSmartCardThreadsState.
                    Threads = new List<SmartCardControlThreadOptions>();

                    MainControlThread = new SmartCardControlThreadOptions()
                    {
                        ReaderName = "all pnp threads control",
                    };
                    MainControlThread.Thread = new System.Threading.Thread(SmartCardsControlThread);
                    MainControlThread.Thread.Name = MainControlThread.ReaderName;
                    // The options object is passed as the start argument, so the thread and
                    // Dispose share the same CurrentContext and flags.
                    MainControlThread.Thread.Start(MainControlThread);
                }
                else
                {
                    AliveInstances.Add(this);
                }
            }
            this.Initialized = true;
        }



        /// <summary>
        /// Brings Threads in line with the union of every instance's subscriptions; callers hold
        /// LastSubscribedCodeLock. For example, with A subscribed to ["R1"], B to ["*"] and
        /// SmartCardReaders ["R1","R2"], the required list becomes ["R1","R1","R2"]. Threads are
        /// ensured for R1 and R2, and a thread for R3 would be removed and aborted.
        /// </summary>
        private static void CheckSmartCardThreadsState()
        {

            var requiredReaders = (from x in AliveInstances from y in x.SubscribedReadersList select y).ToList();

            if (requiredReaders.Contains(AllReadersName))
            {
                // "*" is replaced by the current reader names, so a reader that appears later only
                // gets a thread when this method runs again.
                requiredReaders.RemoveAll(x => x == AllReadersName);
                requiredReaders.AddRange(SmartCardReaders);
            }

            foreach (var item in requiredReaders.Distinct())
            {
                CheckSmartCardThreadsState(item);

            }
            // The filtered threads are copied to a list first, because Threads is modified inside
            // the loop.
            foreach (var item in (from x in Threads where !requiredReaders.Contains(x.ReaderName) select x).ToList())
            {
                Threads.Remove(item);
                item.Abort();

            }

        }

        /// <summary>
        /// Starts a thread only when none with this name exists. A thread that has already returned
        /// but is still in Threads is not restarted.
        /// </summary>
        private static void CheckSmartCardThreadsState(string readerName)
        {
            var existingThread = (from x in Threads where x.ReaderName == readerName select x).FirstOrDefault();
            if (existingThread == null)
            {
                existingThread = new SmartCardControlThreadOptions() { ReaderName = readerName };
                existingThread.Thread = new System.Threading.Thread(SmartCardControlThread);
                existingThread.Thread.Name = readerName;
                existingThread.Thread.Start(existingThread);
                // Added after Start, inside the caller's lock, so other users of Threads see it
                // only once it is running.
                Threads.Add(existingThread);
            }
        }




        /// <summary>
        /// Adds a subscription and starts the reader's thread if needed. Errors, including a
        /// missing Initialize, go through ThrowEx.
        /// </summary>
        public void AttachToReader(string readerName)
        {
            try
            {
                this.CheckInitialize();
                lock (LastSubscribedCodeLock)
                {
                    // A repeated subscription to the same name is ignored, so the list holds no
                    // duplicates.
                    if (this.SubscribedReadersList.Contains(readerName))
                        return;
                    this.SubscribedReadersList.Add(readerName);

                    CheckSmartCardThreadsState();
                }

            }
            catch (Exception ex)
            {
                this.ThrowEx(ex);
            }
        }

        /// <summary>
        /// Throws when Initialize has not been called. Callers catch the exception and pass it to
        /// ThrowEx.
        /// </summary>
        private void CheckInitialize()
        {
            if (!this.Initialized)
                throw new Exception("Nebola volaná inicializácia komunikačného komponentu so službou Smart Card.");
        }

        /// <summary>
        /// Detach specific reader.
        /// </summary>
        public void DetachFromReader(string readerName)
        {

            // Removes the subscription and aborts the reader's thread if no other instance still
            // needs it. Names that were never subscribed are ignored.
            try
            {
                this.CheckInitialize();
                lock (LastSubscribedCodeLock)
                {
                    if (!this.SubscribedReadersList.Contains(readerName))
                        return;
                    this.SubscribedReadersList.Remove(readerName);

                    CheckSmartCardThreadsState();
                }

            }
            catch (Exception ex)
            {
                this.ThrowEx(ex);
            }
        }

        #region events

        /// <summary>
        /// Each event comes in a .NET form and a COM form, with the COM form taking flattened
        /// arguments so COM clients can receive it.
        /// </summary>
        public delegate void SmartCardReaderChangeHandler(object sender, SmartCardReaderChangEventArgs args);
        public event SmartCardReaderChangeHandler SmartCardReaderChange;
        public delegate void SmartCardReaderChangeHandlerCOM(int eventType, string readerName, string detailsXml);
        public event SmartCardReaderChangeHandlerCOM SmartCardReaderChangeCOM;

        /// <summary>
        /// Vyvolá udalost na zmenu.
        /// </summary>
		private void OnSmartCardReaderChange(SmartCardReaderChangEventArgs args)
        {
            // Each subscribed form writes its own log line before its call. The fallback line
            // below keeps an event logged even when no handler is attached.
            var logged = false;
            if (this.SmartCardReaderChange != null)
            {
                try
                {
                    logged = true;
                    LogEvent(null, TraceEventType.Information, $"SmartCard changed: event={args.EventType}, reader={args.ReaderName}.");
                    // Handler exceptions go to WriteEx instead of propagating, so a failing
                    // handler neither skips the COM handler nor breaks the watcher loop that
                    // raised the event.
                    SmartCardReaderChange(this, args);
                }
                catch (Exception ex)
                {
                    this.WriteEx(ex);
                }
            }
            if (this.SmartCardReaderChangeCOM != null)
            {
                try
                {
                    logged = true;
                    LogEvent(null, TraceEventType.Information, $"(FOX) SmartCard changed: event={args.EventType}, reader={args.ReaderName}.");
                    // The enum is passed as its numeric value. detailsXml is null because
                    // GetDetailsXml returns null.
                    SmartCardReaderChangeCOM(Convert.ToInt32(args.EventType), args.ReaderName, args.GetDetailsXml());
                }
                catch (Exception ex)
                {
                    this.WriteEx(ex);
                }
            }
            if (!logged)
            {
                LogEvent(null, TraceEventType.Information, $"SmartCard changed: event={args.EventType}, reader={args.ReaderName}.");
            }

        }

        public delegate void SmartCardReaderCodeSubscribeHandler(object sender, SmartCardReaderCodeSubscribeEventArgs args);
        public event SmartCardReaderCodeSubscribeHandler SmartCardReaderCodeSubscribe;
        public delegate void SmartCardReaderCodeSubscribeHandlerCOM(int eventType, string readerName, string code, string detailsXml);
        public event SmartCardReaderCodeSubscribeHandlerCOM SmartCardReaderCodeSubscribeCOM;


        /// <summary>
        /// Vyvolá udalost na zmenu.
        /// </summary>
		private void OnSmartCardReaderCodeSubscribe(SmartCardReaderCodeSubscribeEventArgs args)
        {
            // Code events reach only instances subscribed to this reader or to "*", while reader
            // attach and detach events reach every instance.
            if (!this.SubscribedReadersList.Contains(args.ReaderName) && !this.SubscribedReadersList.Contains(AllReadersName))
                return;

            var logged = false;
            if (this.SmartCardReaderCodeSubscribe != null)
            {
                try
                {
                    logged = true;
                    LogEvent(null, TraceEventType.Information, $"SmartCard subscribe: event={args.EventType}, reader={args.ReaderName}, code={args.Code}.");
                    SmartCardReaderCodeSubscribe(this, args);
                }
                catch (Exception ex)
                {
                    this.WriteEx(ex);
                }
            }
            if (this.SmartCardReaderCodeSubscribeCOM != null)
            {
                try
                {
                    logged = true;
                    LogEvent(null, TraceEventType.Information, $"SmartCard subscribe: event={args.EventType}, reader={args.ReaderName}, code={args.Code}.");
                    SmartCardReaderCodeSubscribeCOM(Convert.ToInt32(args.EventType), args.ReaderName, args.Code, args.GetDetailsXml());
                }
                catch (Exception ex)
                {
                    this.WriteEx(ex);
                }
            }
            if (!logged)
            {
                LogEvent(null, System.Diagnostics.TraceEventType.Information, $"SmartCard subscribe: event={args.EventType}, reader={args.ReaderName}, code={args.Code}.");
            }

        }

        #endregion

        [ComVisible(false)]
        public class SmartCardReaderChangEventArgs
        {
            public SmartCardReaderChangEventArgs()
            {
                // Stamped with local time when the watcher creates the arguments, just before
                // raising the event.
                this.EventTime = DateTime.Now;
            }
            public SmartCardReaderChangeType EventType { get; set; }
            public string ReaderName { get; set; }
            public DateTime EventTime { get; set; }

            /// <summary>
            /// Always returns null, which is what the COM detailsXml argument receives.
            /// </summary>
            public string GetDetailsXml()
            {
                return null;
            }
        }

        [ComVisible(false)]
        public class SmartCardReaderCodeSubscribeEventArgs
        {
            public SmartCardReaderCodeSubscribeEventArgs()
            {
                this.EventTime = DateTime.Now;
            }
            public SmartCardReaderCodeSubscribeEventType EventType { get; set; }
            public string ReaderName { get; set; }
            public string Code { get; set; }
            public DateTime EventTime { get; set; }
            public string GetDetailsXml()
            {
                return null;
            }
        }

        /// <summary>
        /// Získá zoznam názvov smart cart reader-ov, ktoré sú evidované v systéme.
        /// </summary>
        public string[] GetSmartCardReadersList()
        {
            // Uses its own short-lived context and does not touch the shared SmartCardReaders, so
            // it works without Initialize.
            var cardReader = new WindowsSmartCardWrapper();
            IntPtr hContext = IntPtr.Zero;
            try
            {
                hContext = cardReader.EstablishContext();
                return cardReader.GetSmartCardReadersList(hContext).ToArray();
            }
            catch (Exception ex)
            {
                this.ThrowEx(ex);
                // Reached only if ThrowEx returns instead of throwing; the finally block still
                // releases the context.
                return null;
            }
            finally
            {
                cardReader.ReleaseContext(hContext);
            }
        }



        #endregion




        /// <summary>
        /// Plug-and-play watcher. It waits on the special notification reader, compares reader
        /// lists after each change, raises attach and detach events, and pauses or resumes
        /// per-reader threads. The outer loop re-establishes the context after any non-abort error.
        /// </summary>
        private static void SmartCardsControlThread(object data)
        {
            var options = data as SmartCardControlThreadOptions;
            var cardReader = new WindowsSmartCardWrapper();
            IntPtr hContext = IntPtr.Zero;
            while (true)
            {
                if (AliveInstancesCount == 0)
                    return;
                try
                {
                    hContext = cardReader.EstablishContext();
                    options.CurrentContext = hContext;
                    // Zero is the unaware state, so the first SCardGetStatusChange returns at once
                    // with the current state. That first result only primes currentState, which is
                    // why it is skipped below.
                    uint currentState = 0;
                    bool firstLoop = true;
                    while (true)
                    {
                        if (AliveInstancesCount == 0)
                            return;

                        var sCardFunctionReturnCode = WindowsSmartCardWrapper.SCardFunctionReturnCodes.SCARD_S_SUCCESS;
                        // Blocks with no timeout until the notification state differs from
                        // currentState, and stores the new state for the next wait.
                        cardReader.GetReaderStatusChange(hContext, WindowsSmartCardWrapper.PublicPnPNotificationReaderName, ref sCardFunctionReturnCode, ref currentState, WindowsSmartCardWrapper.INFINITE);
                        if (firstLoop)
                        {
                            firstLoop = false;
                            continue;
                        }
                        // For example, an old list [A,B] and a new list [B,C] give attached [C]
                        // and detached [A].
                        List<string> newReadersList = cardReader.GetSmartCardReadersList(hContext);
                        var oldReadersList = SmartCardReaders;
                        var attachedReaders = (from x in newReadersList where !oldReadersList.Contains(x) select x).ToList();
                        var detachedReaders = (from x in oldReadersList where !newReadersList.Contains(x) select x).ToList();

                        // Replaced before the events are raised, so handlers and
                        // CheckSmartCardThreadsState already see the new reader set.
                        SmartCardReaders = newReadersList;

                        foreach (var reader in detachedReaders)
                        {
                            // For each vanished reader, every instance gets a disconnect for the
                            // remembered card code (if any) and then a detach event. The reader's
                            // thread is paused, and the stored code is cleared.
                            LastSubscribedCodeDef lastSubscribe = null;
                            lock (LastSubscribedCodeLock)
                            {
                                lastSubscribe = LastSubscribedCode.ContainsKey(reader) ? LastSubscribedCode[reader] : null;
                                foreach (var instance in AliveInstances)
                                {
                                    if (lastSubscribe != null && !string.IsNullOrEmpty(lastSubscribe.Code))
                                    {
                                        instance.OnSmartCardReaderCodeSubscribe(new SmartCardReaderCodeSubscribeEventArgs() { EventType = SmartCardReaderCodeSubscribeEventType.SmartCardDisconnect, ReaderName = reader, Code = lastSubscribe.Code });
                                    }
                                    instance.OnSmartCardReaderChange(new SmartCardReaderChangEventArgs() { EventType = SmartCardReaderChangeType.Detach, ReaderName = reader });

                                    // The thread is paused rather than aborted so it can continue
                                    // when the reader returns. Because this runs inside the
                                    // instance loop, Pause repeats once per instance, which only
                                    // sets the same flag again.
                                    foreach (var thread in (from x in Threads where x.ReaderName == reader select x))
                                    {
                                        thread.Pause();
                                    }
                                }
                                // Clearing the code means a card read after reattachment raises a
                                // fresh connect event.
                                LastSubscribedCode[reader] = new LastSubscribedCodeDef();
                            }
                        }


                        lock (LastSubscribedCodeLock)
                        {
                            foreach (var reader in attachedReaders)
                            {
                                foreach (var instance in AliveInstances)
                                {
                                    var hasTheThread = false;
                                    // Every instance is told of the new reader first. A paused
                                    // thread for that name is then resumed, and its next wait
                                    // starts from the state it saw before the pause.
                                    instance.OnSmartCardReaderChange(new SmartCardReaderChangEventArgs() { EventType = SmartCardReaderChangeType.Attach, ReaderName = reader });

                                    foreach (var thread in (from x in Threads where x.ReaderName == reader select x))
                                    {
                                        hasTheThread = true;
                                        thread.Resume();
                                    }
                                    if (!hasTheThread)
                                    {
                                        // With no thread for the reader, threads are recomputed. A
                                        // "*" subscriber gets a thread now, because
                                        // SmartCardReaders already includes the new name.
                                        CheckSmartCardThreadsState();
                                    }
                                }

                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    // An abort ends the thread. Other errors are logged, and after 200 ms the
                    // outer loop opens a new context and starts over with the unaware state.
                    if (ex is System.Threading.ThreadAbortException)
                    {
                        return;
                    }
                    else
                    {
                        WriteEx(ex, SCTraceSourceName);
                        System.Threading.Thread.Sleep(200);
                    }
                }
                finally
                {
                    // Also runs when a return leaves the inner loop, so the context is released on
                    // every exit path.
                    cardReader.ReleaseContext(hContext);
                    options.CurrentContext = IntPtr.Zero;
                }
            }

        }


        /// <summary>
        /// Watches one reader. It turns status changes into card connect and disconnect events by
        /// comparing the code read from the ATR with the last code stored for that reader. It
        /// returns when no instances remain, when its options are invalid, or when it is aborted.
        /// </summary>
        private static void SmartCardControlThread(object data)
        {
            var options = data as SmartCardControlThreadOptions;
            if (options == null || string.IsNullOrEmpty(options.ReaderName))
                return;
            var cardReader = new WindowsSmartCardWrapper();
            IntPtr hContext = IntPtr.Zero;
            while (true)
            {
                if (AliveInstancesCount == 0)
                    return;
                try
                {
                    hContext = cardReader.EstablishContext();
                    options.CurrentContext = hContext;
                    uint currentState = 0;
                    bool firstLoop = true;
                    while (true)
                    {
                        if (AliveInstancesCount == 0)
                            return;
                        if (options.IsAborted)
                            return;
                        // Blocks here while paused until Resume signals ResumeArs.
                        if (options.IsPaused)
                            options.ResumeArs.WaitOne();


                        var sCardFunctionReturnCode = WindowsSmartCardWrapper.SCardFunctionReturnCodes.SCARD_S_SUCCESS;
                        // The returned code is the decoded card code only when the call succeeded
                        // and the reader reported ATR bytes; otherwise it is null.
                        var code = cardReader.GetReaderStatusChange(hContext, options.ReaderName, ref sCardFunctionReturnCode, ref currentState, WindowsSmartCardWrapper.INFINITE);
                        // Any non-success result, or the UNKNOWN bit in the returned state, makes
                        // the thread sleep one second and wait again on the same context, with
                        // currentState already updated by the call.
                        if (sCardFunctionReturnCode == WindowsSmartCardWrapper.SCardFunctionReturnCodes.SCARD_E_READER_UNAVAILABLE ||
                            sCardFunctionReturnCode == WindowsSmartCardWrapper.SCardFunctionReturnCodes.SCARD_E_NO_READERS_AVAILABLE ||
                            sCardFunctionReturnCode != WindowsSmartCardWrapper.SCardFunctionReturnCodes.SCARD_S_SUCCESS ||
                            Convert.ToBoolean(currentState & (int)WindowsSmartCardWrapper.SCardState.UNKNOWN))
                        {
                            System.Threading.Thread.Sleep(1000);
                        }
                        else if (firstLoop)
                        {
                            // The first successful wait only primes currentState, so a card
                            // already on the reader when the thread starts is not reported.
                            firstLoop = false;
                            continue;
                        }
                        else
                        {
                            // Example: stored "1A2B" and an empty code (card removed) raise a
                            // disconnect for "1A2B" and store an empty entry. Stored "1A2B" and
                            // new "33" raise a disconnect for "1A2B", then a connect for "33". The
                            // same "1A2B" again raises nothing.
                            LastSubscribedCodeDef lastSubscribe = null;
                            lock (LastSubscribedCodeLock)
                            {
                                lastSubscribe = LastSubscribedCode.ContainsKey(options.ReaderName) ? LastSubscribedCode[options.ReaderName] : null;
                                // A reader with no entry yet is treated as having no code.
                                if (lastSubscribe == null)
                                {
                                    lastSubscribe = new LastSubscribedCodeDef();

                                }
                                if (!string.IsNullOrEmpty(lastSubscribe.Code) && lastSubscribe.Code != code)
                                {
                                    foreach (var instance in AliveInstances)
                                    {
                                        instance.OnSmartCardReaderCodeSubscribe(new SmartCardReaderCodeSubscribeEventArgs() { EventType = SmartCardReaderCodeSubscribeEventType.SmartCardDisconnect, ReaderName = options.ReaderName, Code = lastSubscribe.Code });

                                    }

                                }
                                if (string.IsNullOrEmpty(code))
                                {

                                    LastSubscribedCode[options.ReaderName] = new LastSubscribedCodeDef();
                                }
                                else
                                {
                                    // The same code as before is skipped, so state changes that
                                    // keep the card in place raise no events; continue leaves the
                                    // lock normally.
                                    if (lastSubscribe.Code == code)
                                        continue;
                                    LastSubscribedCode[options.ReaderName] = new LastSubscribedCodeDef() { Code = code, LastSubscribeTime = DateTime.Now };
                                    foreach (var instance in AliveInstances)
                                    {
                                        instance.OnSmartCardReaderCodeSubscribe(new SmartCardReaderCodeSubscribeEventArgs() { EventType = SmartCardReaderCodeSubscribeEventType.SmartCardConnect, ReaderName = options.ReaderName, Code = code });
                                    }
                                }

                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    if (ex is System.Threading.ThreadAbortException)
                    {
                        return;
                    }
                    else
                    {
                        WriteEx(ex, SCTraceSourceName);
                        System.Threading.Thread.Sleep(200);
                    }
                }
                finally
                {
                    cardReader.ReleaseContext(hContext);
                    options.CurrentContext = IntPtr.Zero;
                }
            }

        }


        /// <summary>
        /// Thin wrapper over winscard.dll. It owns the P/Invoke signatures, native structs and
        /// return codes, and turns card ATR bytes into a code string.
        /// </summary>
        [ComVisible(false)]
        internal class WindowsSmartCardWrapper
        {
            #region constants

            const string DllName = "winscard.dll";
            /// <summary>
            /// Zero, the same value the watcher threads use for their first currentState.
            /// </summary>
            internal const int SCARD_STATE_UNAWARE = 0;
            /// <summary>
            /// Equal to uint.MaxValue, the winscard value for waiting without a timeout.
            /// </summary>
            internal const uint INFINITE = 4294967295;

            #endregion



            #region DLL import
            [DllImport(DllName)]
            static extern SCardFunctionReturnCodes SCardEstablishContext(uint dwScope, IntPtr notUsed1, IntPtr notUsed2, out IntPtr phContext);
            [DllImport(DllName)]
            static extern int SCardReleaseContext(IntPtr phContext);
            [DllImport(DllName)]
            static extern uint SCardConnect(IntPtr hContext, string cReaderName, uint dwShareMode, uint dwPrefProtocol, ref IntPtr phCard, ref IntPtr ActiveProtocol);
            [DllImport(DllName)]
            static extern int SCardDisconnect(IntPtr hCard, int Disposition);
            /// <summary>
            /// Bound to the ANSI entry point, so reader names arrive as single-byte text that
            /// GetSmartCardReadersList decodes with ASCII.
            /// </summary>
            [DllImport(DllName, EntryPoint = "SCardListReadersA", CharSet = CharSet.Ansi)]
            static extern uint SCardListReaders(IntPtr hContext, byte[] mszGroups, byte[] mszReaders, ref uint pcchReaders);
            /// <summary>
            /// CharSet.Auto also governs the LPTStr reader name in SCARD_READERSTATE, so the entry
            /// point and the string marshalling use the same character width.
            /// </summary>
            [DllImport(DllName, CharSet = CharSet.Auto)]
            static extern SCardFunctionReturnCodes SCardGetStatusChange(IntPtr hContext, uint dwTimeout, [MarshalAs(UnmanagedType.LPArray), In, Out] SCARD_READERSTATE[] rgReaderStates, int cReaders);
            [DllImport(DllName, SetLastError = true)]
            static extern int SCardGetAttrib(IntPtr hCard, uint dwAttrId, byte[] pbAttr, ref IntPtr pcbAttrLen);
            [DllImport(DllName)]
            static extern int SCardTransmit(IntPtr hCard, ref SCARD_IO_REQUEST pioSendRequest, ref byte SendBuff,
                    int SendBuffLen, ref SCARD_IO_REQUEST pioRecvRequest, ref byte RecvBuff, ref int RecvBuffLen);

            #endregion



            #region internal methods
            /// <summary>
            /// Opens a system-scope context and throws with the return code on failure. The caller
            /// owns the handle and must pass it to ReleaseContext.
            /// </summary>
            internal IntPtr EstablishContext()
            {
                IntPtr hContext = IntPtr.Zero;
                var returnCode = SCardEstablishContext(SCARD_SCOPE_SYSTEM, IntPtr.Zero, IntPtr.Zero, out hContext);


                if (returnCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    throw new Exception(string.Format("Nepodarilo sa nadviazať spojenie so službou operačného systému SmartCard ({0}). Skontroľujte, či je služba spustená.", returnCode));
                }
                return hContext;
            }
            internal void ReleaseContext(IntPtr hContext)
            {
                SCardReleaseContext(hContext);
            }
            /// <summary>
            /// Same native call as ReleaseContext. Abort uses it to release a context that another
            /// thread is using.
            /// </summary>
            internal void DisconnectContext(IntPtr hContext)
            {
                SCardReleaseContext(hContext);
            }
            /// <summary>
            /// Uses the two-call pattern: the first call with a null buffer returns the needed
            /// length in pcchReaders, and the second fills a buffer of that size. Either call
            /// returning no readers, or reader unavailable, yields an empty list instead of an
            /// exception.
            /// </summary>
            internal List<string> GetSmartCardReadersList(IntPtr hContext)
            {

                List<string> readersList = new List<string>();
                uint pcchReaders = 0;
                var returnCode = SCardListReaders(hContext, null, null, ref pcchReaders);
                if (returnCode == (uint)SCardFunctionReturnCodes.SCARD_E_NO_READERS_AVAILABLE)
                    return readersList;
                if (returnCode == (uint)SCardFunctionReturnCodes.SCARD_E_READER_UNAVAILABLE)
                    return readersList;
                if (returnCode != (uint)SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    throw new Exception(string.Format("Nepodarilo sa načítať zoznam SmartCard čítačiek ({0}).", (SCardFunctionReturnCodes)returnCode));
                }

                byte[] mszReaders = new byte[pcchReaders];
                returnCode = SCardListReaders(hContext, null, mszReaders, ref pcchReaders);
                if (returnCode == (uint)SCardFunctionReturnCodes.SCARD_E_NO_READERS_AVAILABLE)
                    return readersList;
                if (returnCode == (uint)SCardFunctionReturnCodes.SCARD_E_READER_UNAVAILABLE)
                    return readersList;
                if (returnCode != (uint)SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    throw new Exception(string.Format("Nepodarilo sa načítať zoznam SmartCard čítačiek ({0}).", (SCardFunctionReturnCodes)returnCode));
                }

                //Convert the bytes received to a string
                string readers = new ASCIIEncoding().GetString(mszReaders);
                // The buffer is a multi-string ended by an extra null. For "R1\0R2\0\0" with len
                // 7: index 2 gives "R1", len becomes 4 and readers "R2\0\0"; index 2 gives "R2",
                // len becomes 1 and readers "\0"; the loop stops.
                int len = (int)pcchReaders;
                int index = -1;
                char nullChar = '\0';
                if (len > 0)
                {
                    while (readers[0] != nullChar)
                    {
                        index = readers.IndexOf(nullChar);
                        // Names that come back null or empty from the helper are skipped.
                        string sReaderName = GlobalToolsF.TrimOrDefault(readers.Substring(0, index));
                        if (!string.IsNullOrEmpty(sReaderName))
                            readersList.Add(sReaderName);
                        len -= index + 1;
                        readers = readers.Substring(index + 1, len);
                    }
                }

                return readersList;
            }

            /// <summary>
            /// Decodes without throwing: a format error is logged as a warning and null is
            /// returned.
            /// </summary>
            internal string GetCardCodeFromATR(byte[] atrData)
            {
                var errorMsg = "";
                return this.GetCardCodeFromATR(atrData, false, ref errorMsg);
            }
            /// <summary>
            /// Returns the decoded code with errorMsg set to null. On a validation failure it
            /// appends a hex dump of the data to errorMsg, then throws
            /// SCCodeFormatExceptionException when throwEx is set, otherwise logs and returns null.
            /// Any exception raised while decoding is rethrown wrapped, with the same dump.
            /// </summary>
            internal string GetCardCodeFromATR(byte[] atrData, bool throwEx, ref string errorMsg)
            {
                var message = "";
                if (atrData == null || atrData.Length == 0)
                {
                    errorMsg = "Nepodarilo sa načítať kód karty. Zo snímača neboli vyčítané žiadne dáta.";
                }
                else
                {
                    // Lowercase two-digit hex joined by dashes, e.g. bytes 3B 05 become "3b-05".
                    message = $"Prijaté dáta od snímača: {String.Join("-", (from x in atrData select $"{x:x2}").ToArray())}.";


                    #region rozkódování

                    try
                    {
                        // The first byte must be 0x3B before any other byte is read.
                        if (atrData[0] != 0x3b)
                        {
                            errorMsg = "Snímač neodpovedal správne (prvým znak má byť 3B).";
                        }
                        else if (atrData.Length < 3)
                        {
                            errorMsg = "Snímač odpovedal dostatočným počtom znakov.";
                        }
                        else
                        {
                            // Byte 1 counts the bytes after the first two. For example, 3B 05 14
                            // xx xx xx xx has length 7 = 5 + 2.
                            var listLen = atrData[1];
                            if (atrData.Length != listLen + 2)
                            {

                                errorMsg = $"Kód snímača nemá správny počet bytov {listLen}.";


                            }
                            else
                            {
                                string result = "";
                                // Byte 2 selects the layout. Each case checks the exact total
                                // length before reading its payload bytes.
                                switch (atrData[2])
                                {
                                    case 0x00:  // Wiegand format with a “special format”
                                        if (atrData.Length != 7)
                                        {

                                            errorMsg = "Kód snímača nemá správny počet bytov 7.";
                                        }
                                        else
                                        {
                                            // Bytes 3..6 are reversed so byte 3 is most
                                            // significant, then shifted right one bit. The low two
                                            // bytes give the decimal result. Example: 00 00 02 04
                                            // is 516, shifted to 258 (0x0102), whose low bytes 02
                                            // 01 give "258".
                                            byte[] data = BitConverter.GetBytes(BitConverter.ToInt64(new byte[] { atrData[6], atrData[5], atrData[4], atrData[3], 0x00, 0x00, 0x00, 0x00 }, 0) >> 1); // 6, 5, 4, 3
                                            result = BitConverter.ToInt64(new byte[] { data[0], data[1], 0, 0, 0, 0, 0, 0 }, 0).ToString();
                                            var parity = data[2].ToString();
                                        }
                                        break;
                                    case 0x01:  // Wiegand format with a 37-bit format
                                        if (atrData.Length != 8)
                                        {

                                            errorMsg = "Kód snímača nemá správny počet bytov 8.";
                                        }
                                        else
                                        {
                                            // Bytes 5..7 are written as hex without zero padding,
                                            // so 01 0A 05 becomes "1A5".
                                            result = string.Join("", (from x in atrData.Skip(5).Take(3) select $"{x:X}").ToArray());
                                            var facility = string.Join("", (from x in atrData.Skip(3).Take(2) select $"{x:X}").ToArray());
                                        }
                                        break;
                                    case 0x02:  // Wiegand format with a 48-bit format
                                        if (atrData.Length != 9)
                                        {

                                            errorMsg = "Kód snímača nemá správny počet bytov 9.";
                                        }
                                        else
                                        {
                                            // Bytes 3..8 are joined as unpadded hex.
                                            result = string.Join("", (from x in atrData.Skip(3).Take(6) select $"{x:X}").ToArray());
                                        }
                                        break;
                                    case 0x04:  // Wiegand format with a 48-bit bit-inverted format
                                        if (atrData.Length != 9)
                                        {

                                            errorMsg = "Kód snímača nemá správny počet bytov 9.";
                                        }
                                        else
                                        {
                                            // Only bytes 6..8 form the result.
                                            result = string.Join("", (from x in atrData.Skip(6).Take(3) select $"{x:X}").ToArray());
                                            var mistakeControl = string.Join("", (from x in atrData.Skip(3).Take(3) select $"{x:X}").ToArray()).Substring(1);

                                        }
                                        break;
                                    case 0x14:  // 26-bit standard Wiegand code
                                        if (atrData.Length != 7)
                                        {

                                            errorMsg = "Kód snímača nemá správny počet bytov 7.";
                                        }
                                        else
                                        {
                                            // Bytes 3..6 are joined as unpadded hex.
                                            result = string.Join("", (from x in atrData.Skip(3).Take(4) select $"{x:X}").ToArray());
                                        }
                                        break;
                                    case 0x64:  // 36-bit Corporate 1000 format
                                        if (atrData.Length != 9)
                                        {

                                            errorMsg = "Kód snímača nemá správny počet bytov 9.";
                                        }
                                        else
                                        {
                                            // Bytes 5..8 form the result.
                                            result = string.Join("", (from x in atrData.Skip(5).Take(4) select $"{x:X}").ToArray());
                                            var facility = string.Join("", (from x in atrData.Skip(3).Take(2) select $"{x:X}").ToArray());
                                        }
                                        break;
                                    case 0xff:
                                        if (atrData.Length != 8)
                                        {

                                            errorMsg = "Kód snímača nemá správny počet bytov 8.";
                                        }
                                        else
                                        {
                                            try
                                            {
                                                // 40-bit proprietary (user defined) format
                                                Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\CardMan\CustomProxFormat\A\");
                                                // -1 marks a value not read. A missing key, a
                                                // missing value or a non-integer value (whose cast
                                                // throws and is swallowed) all leave -1, which fails
                                                // the check below.
                                                int startBit = -1;
                                                int startBitB = -1;
                                                int len = -1;
                                                int lenB = -1;
                                                if (regKey != null)
                                                {
                                                    try
                                                    {
                                                        startBit = (int)regKey.GetValue("StartBit");
                                                    }
                                                    catch (Exception)
                                                    { }
                                                    try
                                                    {
                                                        len = (int)regKey.GetValue("BitLength");
                                                    }
                                                    catch (Exception)
                                                    { }
                                                    regKey.Close();
                                                }
                                                regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\CardMan\CustomProxFormat\B\");
                                                if (regKey != null)
                                                {
                                                    try
                                                    {
                                                        startBitB = (int)regKey.GetValue("StartBit");
                                                    }
                                                    catch (Exception)
                                                    { }
                                                    try
                                                    {
                                                        lenB = (int)regKey.GetValue("BitLength");
                                                    }
                                                    catch (Exception)
                                                    { }
                                                    regKey.Close();
                                                }
                                                if (startBit < 1 || startBitB < 1 || len < 1 || lenB < 1)
                                                {
                                                    errorMsg = "Nie je možné rozkódovať kód karty, pretože v registroch nie je správne nastavený formátovanie kódu.";
                                                }
                                                else
                                                {
                                                    // The registry bit positions are one-based, and a
                                                    // shift needs zero-based positions.
                                                    startBit--;
                                                    startBitB--;

                                                    // Bytes 3..7 are reversed into a 40-bit value with
                                                    // byte 3 most significant.
                                                    Int64 val = BitConverter.ToInt64(new Byte[] { atrData[7], atrData[6], atrData[5], atrData[4], atrData[3], 0x00, 0x00, 0x00 }, 0);
                                                    Int64 vald = (val);
                                                    if (startBitB > 0)
                                                        vald = (vald >> startBitB);
                                                    // The modulo keeps the low lenB bits. Example:
                                                    // registry B StartBit 5 and BitLength 8 give a shift
                                                    // of 4; 0x12345 becomes 0x1234, then 0x34, so the
                                                    // result is "34".
                                                    vald = vald % ((Int64)Math.Pow(2, lenB));
                                                    result = string.Format("{0:X}", vald);

                                                    Int64 valf = (val >> startBit);
                                                    valf = valf % ((Int64)Math.Pow(2, len));
                                                    var valfhex = string.Format("{0:X}", valf);
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                errorMsg = $"Nepodarilo sa rozkódovať kód karty, pretože sa nepodarilo prečítať nastavenia formatu kódu z registrov. {ex.Message}";
                                                result = "";
                                            }
                                        }
                                        break;
                                    default:
                                        // nepodarilo se rozkódovat
                                        errorMsg = "Nepodarilo sa rozkódovať kód karty. Pre kódovanie nie je použitý sprývny formát. Nastavte konfiguráciu formátovania.";
                                        break;
                                }
                                // Leading zeros are dropped, e.g. "0012" becomes "12". An all-zero
                                // or empty result counts as a failure.
                                result = result.Trim().TrimStart('0');
                                if (string.IsNullOrEmpty(result))
                                {
                                    // A case-specific message is kept. Only when no case set one
                                    // is the generic message used.
                                    if (string.IsNullOrEmpty(errorMsg))
                                        errorMsg = "Nepodarilo sa rozkódovať číslo karty.";
                                }
                                else
                                {
                                    errorMsg = null;
                                    return result;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        throw new Exception($"Nepodarilo sa prijať data: {ex.Message}. {message}", ex);
                    }

                    #endregion

                }
                // Reached on every failure path, so the message always ends with the hex dump when
                // data was present.
                errorMsg += $" {message}";
                if (throwEx)
                    throw new SCCodeFormatExceptionException(errorMsg);
                LogEvent(WindowsSmartCardReader.SCTraceSourceName, TraceEventType.Warning, errorMsg);
                return null;
            }

            /// <summary>
            /// Reads the ATR attribute from a connected card into a 255-byte buffer. The length is
            /// passed in and out, the buffer is cut to the returned length, and a nonzero result
            /// throws.
            /// </summary>
            internal string ReadATRFromCard(IntPtr phCard)
            {
                byte[] pbAttr = new byte[255];
                IntPtr cb_Attr_Len = new IntPtr(pbAttr.Length);
                int result = WindowsSmartCardWrapper.SCardGetAttrib(phCard, SCARD_ATTR_ATR_STRING, pbAttr, ref cb_Attr_Len);

                if (result != 0)
                {
                    throw new Exception(string.Format("Nepodarilo sa prečítať kód karty ({0}).", (SCardFunctionReturnCodes)result));
                }
                pbAttr = pbAttr.Take(cb_Attr_Len.ToInt32()).ToArray();

                return GetCardCodeFromATR(pbAttr);
            }

            /// <summary>
            /// Čaká na zmenu stavu čítačky a vráti kód priloženej karty.
            /// </summary>
            internal string GetReaderStatusChange(IntPtr hContext, string readerName, ref SCardFunctionReturnCodes returnCode, ref uint currentState, uint waitTimeout)
            {
                SCARD_READERSTATE[] ReaderState = new SCARD_READERSTATE[1];

                ReaderState[0].szReader = readerName;
                ReaderState[0].dwCurrentState = currentState;
                ReaderState[0].dwEventState = 0;
                returnCode = SCardGetStatusChange(hContext, waitTimeout, ReaderState, 1);
                currentState = ReaderState[0].dwEventState;
                if (returnCode == SCardFunctionReturnCodes.SCARD_S_SUCCESS && ReaderState[0].cbAtr > 0 && ReaderState[0].rgbAtr!= null)
                {
                    byte[] atrData = new byte[ReaderState[0].cbAtr];
                    Array.Copy(ReaderState[0].rgbAtr, atrData, ReaderState[0].cbAtr);
                    return GetCardCodeFromATR(atrData);
                }
                return null;
            }

            /// <summary>
            /// Lists the flags set in a state value, e.g. 0x22 gives CHANGED and PRESENT. UNAWARE
            /// is zero, so it never matches.
            /// </summary>
            internal List<SCardState> CastSmartCardState(uint state)
            {
                List<SCardState> appliedStates = new List<SCardState>();
                foreach (SCardState stateItem in Enum.GetValues(typeof(SCardState)))
                {
                    if (Convert.ToBoolean((Convert.ToInt64(stateItem) & state)))
                        appliedStates.Add(stateItem);
                }
                return appliedStates;
            }
            /// <summary>
            /// A not-ready result is treated as no card: the handle is returned with isCardInReader
            /// left false and nothing is thrown. Other failures disconnect any handle obtained,
            /// then throw.
            /// </summary>
            internal IntPtr ConnectToCard(string readerName, IntPtr hContext, ref bool isCardInReader)
            {
                isCardInReader = false;
                IntPtr phCard = IntPtr.Zero;
                IntPtr activeProto = IntPtr.Zero;
                var returnCode = SCardConnect(hContext, readerName, 2, 3, ref phCard, ref activeProto);
                if (returnCode != 0)
                {
                    if (returnCode != (uint)SCardFunctionReturnCodes.SCARD_E_NOT_READY)
                    {
                        if (phCard != IntPtr.Zero)
                            DisconnectFromCard(phCard);
                        throw new Exception(string.Format("Nepodarilo sa pripojiť k snímaču {1} ({0}).", (SCardFunctionReturnCodes)returnCode, readerName));
                    }
                }
                else
                {
                    isCardInReader = true;
                }
                return phCard;
            }
            internal void DisconnectFromCard(IntPtr phCard)
            {
                SCardDisconnect(phCard, 0);
            }
            #endregion

            #region Return codes

            /// <summary>
            /// Result codes returned by the winscard functions. The enum's uint base lets native
            /// results be compared and printed by name.
            /// </summary>
            internal enum SCardFunctionReturnCodes : uint
            {
                SCARD_S_SUCCESS = 0x00000000,
                SCARD_E_CANCELLED = 0x80100002,
                SCARD_E_INVALID_HANDLE = 0x80100003,
                SCARD_E_INVALID_PARAMETER = 0x80100004,
                SCARD_E_INVALID_TARGET = 0x80100005,
                SCARD_E_NO_MEMORY = 0x80100006,
                SCARD_F_WAITED_TOO_LONG = 0x80100007,
                SCARD_E_INSUFFICIENT_BUFFER = 0x80100008,
                SCARD_E_UNKNOWN_READER = 0x80100009,
                SCARD_E_TIMEOUT = 0x8010000A,
                SCARD_E_SHARING_VIOLATION = 0x8010000B,
                SCARD_E_NO_SMARTCARD = 0x8010000C,
                SCARD_E_UNKNOWN_CARD = 0x8010000D,
                SCARD_E_CANT_DISPOSE = 0x8010000E,
                SCARD_E_PROTO_MISMATCH = 0x8010000F,
                SCARD_E_NOT_READY = 0x80100010,
                SCARD_E_INVALID_VALUE = 0x80100011,
                SCARD_E_SYSTEM_CANCELLED = 0x80100012,
                SCARD_E_INVALID_ATR = 0x80100015,
                SCARD_E_NOT_TRANSACTED = 0x80100016,
                SCARD_E_READER_UNAVAILABLE = 0x80100017,
                SCARD_E_PCI_TOO_SMALL = 0x80100019,
                SCARD_E_READER_UNSUPPORTED = 0x8010001A,
                SCARD_E_DUPLICATE_READER = 0x8010001B,
                SCARD_E_CARD_UNSUPPORTED = 0x8010001C,
                SCARD_E_NO_SERVICE = 0x8010001D,
                SCARD_E_SERVICE_STOPPED = 0x8010001E,
                SCARD_E_UNEXPECTED = 0x8010001F,
                SCARD_E_ICC_INSTALLATION = 0x80100020,
                SCARD_E_ICC_CREATEORDER = 0x80100021,
                SCARD_E_DIR_NOT_FOUND = 0x80100023,
                SCARD_E_FILE_NOT_FOUND = 0x80100024,
                SCARD_E_NO_DIR = 0x80100025,
                SCARD_E_NO_FILE = 0x80100026,
                SCARD_E_NO_ACCESS = 0x80100027,
                SCARD_E_WRITE_TOO_MANY = 0x80100028,
                SCARD_E_BAD_SEEK = 0x80100029,
                SCARD_E_INVALID_CHV = 0x8010002A,
                SCARD_E_UNKNOWN_RES_MNG = 0x8010002B,
                SCARD_E_NO_SUCH_CERTIFICATE = 0x8010002C,
                SCARD_E_CERTIFICATE_UNAVAILABLE = 0x8010002D,
                SCARD_E_NO_READERS_AVAILABLE = 0x8010002E,
                SCARD_E_COMM_DATA_LOST = 0x8010002F,
                SCARD_E_NO_KEY_CONTAINER = 0x80100030,
                SCARD_E_SERVER_TOO_BUSY = 0x80100031,
                SCARD_E_UNSUPPORTED_FEATURE = 0x8010001F,
                SCARD_F_INTERNAL_ERROR = 0x80100001,
                SCARD_F_COMM_ERROR = 0x80100013,
                SCARD_F_UNKNOWN_ERROR = 0x80100014,
                SCARD_W_UNSUPPORTED_CARD = 0x80100065,
                SCARD_W_UNRESPONSIVE_CARD = 0x80100066,
                SCARD_W_UNPOWERED_CARD = 0x80100067,
                SCARD_W_RESET_CARD = 0x80100068,
                SCARD_W_REMOVED_CARD = 0x80100069,
                SCARD_W_SECURITY_VIOLATION = 0x8010006A,
                SCARD_W_WRONG_CHV = 0x8010006B,
                SCARD_W_CHV_BLOCKED = 0x8010006C,
                SCARD_W_EOF = 0x8010006D,
                SCARD_W_CANCELLED_BY_USER = 0x8010006E,
                SCARD_W_CARD_NOT_AUTHENTICATED = 0x8010006F,
                SCARD_W_INSERTED_CARD = 0x8010006A,
            }
            #endregion

            /// <summary>
            /// Bit flags found in dwEventState, so a state value can combine several of them.
            /// </summary>
            internal enum SCardState
            {
                UNAWARE = 0x00000000,
                IGNORE = 0x00000001,
                CHANGED = 0x00000002,
                UNKNOWN = 0x00000004,
                UNAVAILABLE = 0x00000008,
                EMPTY = 0x00000010,
                PRESENT = 0x00000020,
                ATRMATCH = 0x00000040,
                EXCLUSIVE = 0x00000080,
                INUSE = 0x00000100,
                MUTE = 0x00000200,
                UNPOWERED = 0x00000400
            }

            #region structs

            private struct SCARD_IO_REQUEST
            {
                public int dwProtocol;
                public int cbPciLength;
            }


            /// <summary>
            /// Must keep the native SCARD_READERSTATE field order and sizes, since it is marshalled
            /// in and out of SCardGetStatusChange. rgbAtr is a 36-byte inline array.
            /// </summary>
            private struct SCARD_READERSTATE
            {
                [MarshalAs(UnmanagedType.LPTStr)]
                internal string szReader;
                internal IntPtr pvUserData;
                internal UInt32 dwCurrentState;
                internal UInt32 dwEventState;
                internal UInt32 cbAtr;

                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
                internal byte[] rgbAtr;
            }

            /// <summary>
            /// Special reader name whose state changes when readers are added or removed. The
            /// plug-and-play watcher waits on it.
            /// </summary>
            internal const string PublicPnPNotificationReaderName = "\\\\?PnP?\\Notification";
            #endregion




            /// <summary>
            /// SCARD_ATTR_ATR_STRING (SCARD_CLASS_POWER_MGMT + 0x0303)
            /// </summary>
            private const uint SCARD_ATTR_ATR_STRING = 590595;

            /// <summary>
            /// Context scopes; EstablishContext uses only SCARD_SCOPE_SYSTEM.
            /// </summary>
            private const int SCARD_SCOPE_USER = 0x0000;
            private const int SCARD_SCOPE_TERMINAL = 0x0001;
            private const int SCARD_SCOPE_SYSTEM = 0x0002;

        }
    }
}
