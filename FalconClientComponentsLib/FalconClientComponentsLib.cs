/*
 * Wraps COM bus and bus-monitor objects for .NET and turns their connection-point events into
 * delegate registrations. Bus and BusmonClient derive from ComImport classes and, on the first add
 * of any handler, look up the connection point for their event interface on themselves. Each add
 * then advises one new sink helper and keeps it, with its cookie, in a list shared by both event
 * kinds of that class. A remove unadvises the first helper whose delegate equals the handler, and
 * after the last one it drops the connection point and list so the next add starts over. The
 * remaining declarations give the COM methods, DispIds and marshalling for telegrams, group data
 * transfer and the bus monitor.
 */
namespace FalconClientComponentsLib {
    using System;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Sink object handed to the connection point by Bus; COM calls OnStatus and OnTelegram on it
    /// through the IBusEvent dispatch interface, and with ClassInterfaceType.None it exposes only
    /// that interface.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class IBusEvent_SinkHelper : IBusEvent {
        /// <summary>
        /// Only one of the two delegates is set per sink, because each add call creates its own
        /// sink for a single handler; the other stays null and its event is ignored by this sink.
        /// </summary>
        public IBusEvent_OnStatusEventHandler m_OnStatusDelegate = null;
        public IBusEvent_OnTelegramEventHandler m_OnTelegramDelegate = null;
        /// <summary>
        /// Cookie returned by Advise for this sink; the remove methods pass it to Unadvise to
        /// detach exactly this sink.
        /// </summary>
        public int m_dwCookie = 0;
        /// <summary>
        /// Called by the event source; the null check also drops events that arrive between Advise
        /// and the delegate being stored in add_OnStatus.
        /// </summary>
        public void OnStatus(bool connectionOk)
        {
            if ((m_OnStatusDelegate != null)) {
                m_OnStatusDelegate(connectionOk);
            }
        }
        public void OnTelegram(object telegram)
        {
            if ((m_OnTelegramDelegate != null)) {
                m_OnTelegramDelegate(telegram);
            }
        }
        /// <summary>
        /// Internal so that only the wrapper classes in this assembly create sinks.
        /// </summary>
        internal IBusEvent_SinkHelper()
        {
        }
    }
    
    /// <summary>
    /// The add and remove methods of the bus events, which Bus implements over the connection point.
    /// </summary>
    public interface IBusEvent_Event {
        void add_OnStatus(IBusEvent_OnStatusEventHandler handler);
        void remove_OnStatus(IBusEvent_OnStatusEventHandler handler);
        void add_OnTelegram(IBusEvent_OnTelegramEventHandler handler);
        void remove_OnTelegram(IBusEvent_OnTelegramEventHandler handler);
    }

    // CLASS: Bus
    [ClassInterface(ClassInterfaceType.None), GuidAttribute("401b0438-ff4a-11d3-b34b-009027434ffa")]
    public class Bus : __Bus, IBusEvent_Event {
        /// <summary>
        /// Sink helpers currently advised, for both OnStatus and OnTelegram; null until the first
        /// add and again after the last remove.
        /// </summary>
        private System.Collections.ArrayList m_aIBusEventHelpers = null;
        /// <summary>
        /// Connection point for IBusEvent, found lazily; null means not yet initialized or fully
        /// torn down, and add uses that to decide whether to call InitIBusEvent.
        /// </summary>
        private System.Runtime.InteropServices.UCOMIConnectionPoint m_IBusEventCP = null;
        /// <summary>
        /// Must run under the instance lock held by the add methods; it sets the connection point
        /// and the list together, so both are non-null afterwards.
        /// </summary>
        private void InitIBusEvent()
        {
            System.Runtime.InteropServices.UCOMIConnectionPoint pCP = null;
            // Casting the RCW asks the COM object for IConnectionPointContainer; if the object
            // does not support it the cast throws InvalidCastException and no field is changed.
            System.Runtime.InteropServices.UCOMIConnectionPointContainer pCPC = ((System.Runtime.InteropServices.UCOMIConnectionPointContainer)(this));
            System.Guid pIID = typeof(IBusEvent).GUID;
            // Looks up the connection point by the IID taken from the GuidAttribute on IBusEvent.
            pCPC.FindConnectionPoint(ref pIID, out pCP);
            m_IBusEventCP = pCP;
            m_aIBusEventHelpers = new System.Collections.ArrayList();
        }
        /// <summary>
        /// Every call adds a separate sink, even for a handler already added, so adding the same
        /// handler twice means it runs twice per event and needs two removes.
        /// </summary>
        public virtual void add_OnStatus(IBusEvent_OnStatusEventHandler handler)
        {
            // Locks on the instance so add and remove calls do not interleave while the connection
            // point, list and cookies change; finally releases the lock even when Advise throws.
            System.Threading.Monitor.Enter(this);
            try {
                if ((m_IBusEventCP == null)) {
                    this.InitIBusEvent();
                }
                // A fresh sink per handler lets each registration be unadvised on its own by its
                // cookie.
                IBusEvent_SinkHelper pSink = new IBusEvent_SinkHelper();
                int pCookie = 0;
                // If Advise throws, the sink is never added to the list, so a remove finds nothing
                // for this handler.
                m_IBusEventCP.Advise(pSink, out pCookie);
                pSink.m_dwCookie = pCookie;
                // Set after Advise, so an event fired in between reaches a sink with a null
                // delegate and is skipped.
                pSink.m_OnStatusDelegate = handler;
                m_aIBusEventHelpers.Add(pSink);
            }
            finally {
                System.Threading.Monitor.Exit(this);
            }
        }
        /// <summary>
        /// Searches the shared list, which also holds OnTelegram sinks; those have a null status
        /// delegate and are passed over by the null check below.
        /// </summary>
        public virtual void remove_OnStatus(IBusEvent_OnStatusEventHandler handler)
        {
            System.Threading.Monitor.Enter(this);
            try {
                // If the handler was never added, nothing matches and nothing changes; the same
                // holds before the first add and after the last sink has been torn down (list null).
                int n = (m_aIBusEventHelpers == null) ? 0 : m_aIBusEventHelpers.Count;
                int i = 0;
                if ((0 < n)) {
                    for (
                    ; (i < n); 
                    i = (i + 1)) {
                        IBusEvent_SinkHelper pSink = ((IBusEvent_SinkHelper)(m_aIBusEventHelpers[i]));
                        // Delegate Equals matches on the same target and method, so an equal but
                        // separately created delegate still finds the sink.
                        if ((!(pSink.m_OnStatusDelegate == null) 
                                    && pSink.m_OnStatusDelegate.Equals(handler))) {
                            // Only the first match is removed and the loop stops, so the index
                            // shift from RemoveAt never affects the scan.
                            m_aIBusEventHelpers.RemoveAt(i);
                            m_IBusEventCP.Unadvise(pSink.m_dwCookie);
                            // n is the list size before removal; with n = 3 and a match at i = 1
                            // the list keeps 2 sinks and the connection point stays; with n = 1
                            // the list is now empty and the fields below are reset.
                            if ((1 < n)) {
                                break;
                            }
                            // Nulling both fields makes the next add call InitIBusEvent again and
                            // makes later removes see n = 0.
                            m_IBusEventCP = null;
                            m_aIBusEventHelpers = null;
                            break;
                        }
                    }
                }
            }
            finally {
                System.Threading.Monitor.Exit(this);
            }
        }
        /// <summary>
        /// Same steps as add_OnStatus, but the sink carries only the telegram delegate; it shares
        /// the list and connection point with the status sinks.
        /// </summary>
        public virtual void add_OnTelegram(IBusEvent_OnTelegramEventHandler handler)
        {
            System.Threading.Monitor.Enter(this);
            try {
                if ((m_IBusEventCP == null)) {
                    this.InitIBusEvent();
                }
                IBusEvent_SinkHelper pSink = new IBusEvent_SinkHelper();
                int pCookie = 0;
                m_IBusEventCP.Advise(pSink, out pCookie);
                pSink.m_dwCookie = pCookie;
                pSink.m_OnTelegramDelegate = handler;
                m_aIBusEventHelpers.Add(pSink);
            }
            finally {
                System.Threading.Monitor.Exit(this);
            }
        }
        /// <summary>
        /// Mirror of remove_OnStatus matching on the telegram delegate; status sinks in the same
        /// list count toward n, so the teardown only happens once no sink of either kind remains.
        /// </summary>
        public virtual void remove_OnTelegram(IBusEvent_OnTelegramEventHandler handler)
        {
            System.Threading.Monitor.Enter(this);
            try {
                int n = (m_aIBusEventHelpers == null) ? 0 : m_aIBusEventHelpers.Count;
                int i = 0;
                if ((0 < n)) {
                    for (
                    ; (i < n); 
                    i = (i + 1)) {
                        IBusEvent_SinkHelper pSink = ((IBusEvent_SinkHelper)(m_aIBusEventHelpers[i]));
                        if ((!(pSink.m_OnTelegramDelegate == null) 
                                    && pSink.m_OnTelegramDelegate.Equals(handler))) {
                            m_aIBusEventHelpers.RemoveAt(i);
                            m_IBusEventCP.Unadvise(pSink.m_dwCookie);
                            if ((1 < n)) {
                                break;
                            }
                            m_IBusEventCP = null;
                            m_aIBusEventHelpers = null;
                            break;
                        }
                    }
                }
            }
            finally {
                System.Threading.Monitor.Exit(this);
            }
        }
        /// <summary>
        /// Creating the instance creates the COM object through the ComImport base; no event
        /// connection is made until a handler is added.
        /// </summary>
        public Bus()
        {
        }
        /// <summary>
        /// Dispose releases the COM object on demand (C# cannot call Finalize), then stops the
        /// collector from running the finalizer.
        /// </summary>
        public virtual void Dispose()
        {
            // After this the RCW is detached from its COM object, and later calls through this
            // instance throw InvalidComObjectException.
            Marshal.FinalReleaseComObject(this);
            GC.SuppressFinalize(this);
        }
    }
    
    /// <summary>
    /// Sink used by BusmonClient for IBusmonClientEvent; as with the bus sink, each instance
    /// carries one delegate and a cookie, and a null delegate makes the matching event a no-op.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class IBusmonClientEvent_SinkHelper : IBusmonClientEvent {
        public IBusmonClientEvent_OnTelegramEventHandler m_OnTelegramDelegate = null;
        public IBusmonClientEvent_OnFalconMessageEventHandler m_OnFalconMessageDelegate = null;
        /// <summary>
        /// Cookie from Advise, later passed to Unadvise by the BusmonClient remove methods.
        /// </summary>
        public int m_dwCookie = 0;
        public void OnTelegram(object telegram)
        {
            if ((m_OnTelegramDelegate != null)) {
                m_OnTelegramDelegate(telegram);
            }
        }
        public void OnFalconMessage(object falconMessage)
        {
            if ((m_OnFalconMessageDelegate != null)) {
                m_OnFalconMessageDelegate(falconMessage);
            }
        }
        internal IBusmonClientEvent_SinkHelper()
        {
        }
    }
    
    /// <summary>
    /// The add and remove methods of the bus monitor events, which BusmonClient implements.
    /// </summary>
    public interface IBusmonClientEvent_Event {
        void add_OnTelegram(IBusmonClientEvent_OnTelegramEventHandler handler);
        void remove_OnTelegram(IBusmonClientEvent_OnTelegramEventHandler handler);
        void add_OnFalconMessage(IBusmonClientEvent_OnFalconMessageEventHandler handler);
        void remove_OnFalconMessage(IBusmonClientEvent_OnFalconMessageEventHandler handler);
    }

    // CLASS: BusmonClient
    [GuidAttribute("401b043b-ff4a-11d3-b34b-009027434ffa"), ClassInterface(ClassInterfaceType.None)]
    public class BusmonClient : __BusmonClient, IBusmonClientEvent_Event {
        /// <summary>
        /// Sinks advised for both OnTelegram and OnFalconMessage; null before the first add and
        /// after the last remove.
        /// </summary>
        private System.Collections.ArrayList m_aIBusmonClientEventHelpers = null;
        private System.Runtime.InteropServices.UCOMIConnectionPoint m_IBusmonClientEventCP = null;
        /// <summary>
        /// Same pattern as InitIBusEvent, looked up by the IID of IBusmonClientEvent; it runs only
        /// from the add methods, under the instance lock.
        /// </summary>
        private void InitIBusmonClientEvent()
        {
            System.Runtime.InteropServices.UCOMIConnectionPoint pCP = null;
            System.Runtime.InteropServices.UCOMIConnectionPointContainer pCPC = ((System.Runtime.InteropServices.UCOMIConnectionPointContainer)(this));
            System.Guid pIID = typeof(IBusmonClientEvent).GUID;
            pCPC.FindConnectionPoint(ref pIID, out pCP);
            m_IBusmonClientEventCP = pCP;
            m_aIBusmonClientEventHelpers = new System.Collections.ArrayList();
        }
        /// <summary>
        /// Each call advises a new sink and appends it; the delegate is stored after Advise, so
        /// earlier events are dropped by the sink's null check.
        /// </summary>
        public virtual void add_OnTelegram(IBusmonClientEvent_OnTelegramEventHandler handler)
        {
            System.Threading.Monitor.Enter(this);
            try {
                if ((m_IBusmonClientEventCP == null)) {
                    this.InitIBusmonClientEvent();
                }
                IBusmonClientEvent_SinkHelper pSink = new IBusmonClientEvent_SinkHelper();
                int pCookie = 0;
                m_IBusmonClientEventCP.Advise(pSink, out pCookie);
                pSink.m_dwCookie = pCookie;
                pSink.m_OnTelegramDelegate = handler;
                m_aIBusmonClientEventHelpers.Add(pSink);
            }
            finally {
                System.Threading.Monitor.Exit(this);
            }
        }
        /// <summary>
        /// Removes the first sink whose telegram delegate equals the handler; with the list at one
        /// entry before removal, the connection point and list are reset so the next add
        /// re-initializes.
        /// </summary>
        public virtual void remove_OnTelegram(IBusmonClientEvent_OnTelegramEventHandler handler)
        {
            System.Threading.Monitor.Enter(this);
            try {
                int n = (m_aIBusmonClientEventHelpers == null) ? 0 : m_aIBusmonClientEventHelpers.Count;
                int i = 0;
                if ((0 < n)) {
                    for (
                    ; (i < n); 
                    i = (i + 1)) {
                        IBusmonClientEvent_SinkHelper pSink = ((IBusmonClientEvent_SinkHelper)(m_aIBusmonClientEventHelpers[i]));
                        if ((!(pSink.m_OnTelegramDelegate == null) 
                                    && pSink.m_OnTelegramDelegate.Equals(handler))) {
                            m_aIBusmonClientEventHelpers.RemoveAt(i);
                            m_IBusmonClientEventCP.Unadvise(pSink.m_dwCookie);
                            if ((1 < n)) {
                                break;
                            }
                            m_IBusmonClientEventCP = null;
                            m_aIBusmonClientEventHelpers = null;
                            break;
                        }
                    }
                }
            }
            finally {
                System.Threading.Monitor.Exit(this);
            }
        }
        /// <summary>
        /// Shares the connection point and list with add_OnTelegram; only the message delegate is
        /// set on this sink.
        /// </summary>
        public virtual void add_OnFalconMessage(IBusmonClientEvent_OnFalconMessageEventHandler handler)
        {
            System.Threading.Monitor.Enter(this);
            try {
                if ((m_IBusmonClientEventCP == null)) {
                    this.InitIBusmonClientEvent();
                }
                IBusmonClientEvent_SinkHelper pSink = new IBusmonClientEvent_SinkHelper();
                int pCookie = 0;
                m_IBusmonClientEventCP.Advise(pSink, out pCookie);
                pSink.m_dwCookie = pCookie;
                pSink.m_OnFalconMessageDelegate = handler;
                m_aIBusmonClientEventHelpers.Add(pSink);
            }
            finally {
                System.Threading.Monitor.Exit(this);
            }
        }
        /// <summary>
        /// Sinks for the other event have a null message delegate and are skipped; when the list
        /// held a single sink, both fields are cleared after Unadvise.
        /// </summary>
        public virtual void remove_OnFalconMessage(IBusmonClientEvent_OnFalconMessageEventHandler handler)
        {
            System.Threading.Monitor.Enter(this);
            try {
                int n = (m_aIBusmonClientEventHelpers == null) ? 0 : m_aIBusmonClientEventHelpers.Count;
                int i = 0;
                if ((0 < n)) {
                    for (
                    ; (i < n); 
                    i = (i + 1)) {
                        IBusmonClientEvent_SinkHelper pSink = ((IBusmonClientEvent_SinkHelper)(m_aIBusmonClientEventHelpers[i]));
                        if ((!(pSink.m_OnFalconMessageDelegate == null) 
                                    && pSink.m_OnFalconMessageDelegate.Equals(handler))) {
                            m_aIBusmonClientEventHelpers.RemoveAt(i);
                            m_IBusmonClientEventCP.Unadvise(pSink.m_dwCookie);
                            if ((1 < n)) {
                                break;
                            }
                            m_IBusmonClientEventCP = null;
                            m_aIBusmonClientEventHelpers = null;
                            break;
                        }
                    }
                }
            }
            finally {
                System.Threading.Monitor.Exit(this);
            }
        }
        /// <summary>
        /// The COM object comes from the ComImport base __BusmonClient; no events are connected
        /// here.
        /// </summary>
        public BusmonClient()
        {
        }
        /// <summary>
        /// The COM object is released here directly (C# cannot call Finalize) and the finalizer is
        /// suppressed, so it does not run at collection.
        /// </summary>
        public virtual void Dispose()
        {
            // Once released, any further call through this instance throws
            // InvalidComObjectException.
            Marshal.FinalReleaseComObject(this);
            GC.SuppressFinalize(this);
        }
    }

    // CLASS: GroupDataClient
    [GuidAttribute("401b043c-ff4a-11d3-b34b-009027434ffa"), ClassInterface(ClassInterfaceType.None)]
    public class GroupDataClient : __GroupDataClient {
        /// <summary>
        /// GroupDataClient adds only Dispose to its base and has no add or remove methods for the
        /// event interface named on __GroupDataClient.
        /// </summary>
        public GroupDataClient()
        {
        }
        /// <summary>
        /// Releases the COM object (C# cannot call Finalize) and suppresses the finalizer.
        /// </summary>
        public virtual void Dispose()
        {
            Marshal.FinalReleaseComObject(this);
            GC.SuppressFinalize(this);
        }
    }

    // CLASS: ConfirmedGroupDataClient
    [GuidAttribute("65e55196-7829-11d4-ae85-00105aa2dd97"), ClassInterface(ClassInterfaceType.None)]
    public class ConfirmedGroupDataClient : __ConfirmedGroupDataClient {
        /// <summary>
        /// Same shape as GroupDataClient, but bound to the coclass GUID of
        /// __ConfirmedGroupDataClient.
        /// </summary>
        public ConfirmedGroupDataClient()
        {
        }
        /// <summary>
        /// Releases the COM object (C# cannot call Finalize) and suppresses the finalizer.
        /// </summary>
        public virtual void Dispose()
        {
            // After the release the instance cannot be used for Read, Write or other calls.
            Marshal.FinalReleaseComObject(this);
            GC.SuppressFinalize(this);
        }
    }

    // CLASS: BusTelegram
    [GuidAttribute("401B0439-FF4A-11D3-B34B-009027434FFA"), ComImport()]
    [TypeLibType(TypeLibTypeFlags.FCanCreate)]
    [ClassInterface(ClassInterfaceType.None)]
    public class BusTelegram : IBusTelegram, IBusTelegramCustom {
        // Method: InitFromMessage
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(4), TypeLibFunc(TypeLibFuncFlags.FRestricted | TypeLibFuncFlags.FHidden)]
        public virtual extern void InitFromMessage([MarshalAs(UnmanagedType.Struct), In()]
        object Msg);
        /// <summary>
        /// Reached through the IUnknown-based IBusTelegramCustom, while InitFromMessage takes a
        /// VARIANT and is restricted and hidden on the dual IBusTelegram.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void InitFromFalconMessage([In()]
        FalconInterfacesLib.FalconMessage Msg);
    }

    // INTERFACE: IBus
    [GuidAttribute("401B0431-FF4A-11D3-B34B-009027434FFA"), ComImport()]
    [TypeLibType(TypeLibTypeFlags.FDispatchable | TypeLibTypeFlags.FDual)]
    public interface IBus {
        // Method: CreateTelegram
        [DispId(1)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        object CreateTelegram();
        // Method: SendTelegram
        [DispId(2), MethodImpl(MethodImplOptions.InternalCall)]
        void SendTelegram([MarshalAs(UnmanagedType.IDispatch), In()]
        object Telegram);
    }

    // INTERFACE: IBusEvent
    [GuidAttribute("401B0436-FF4A-11D3-B34B-009027434FFA"), ComImport()]
    [DefaultMember("OnTelegram")]
    [TypeLibType(TypeLibTypeFlags.FDispatchable)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IBusEvent {
        // Method: OnTelegram
        [DispId(0), MethodImpl((MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall))]
        void OnTelegram([MarshalAs(UnmanagedType.IDispatch), In()]
        object Telegram);
        // Method: OnStatus
        [DispId(1), MethodImpl((MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall))]
        void OnStatus([In()]
        bool ConnectionOk);
    }
    /// <summary>
    /// Not COM-visible; handlers of this type are wrapped in a sink helper before COM sees them.
    /// </summary>
    [ComVisible(false)]
    public delegate void IBusEvent_OnStatusEventHandler([In()]
    bool ConnectionOk);
    /// <summary>
    /// Receives the telegram as an IDispatch object passed by the event source.
    /// </summary>
    [ComVisible(false)]
    public delegate void IBusEvent_OnTelegramEventHandler([In()]
    object Telegram);
    // INTERFACE: IBusTelegram
    [GuidAttribute("401B0434-FF4A-11D3-B34B-009027434FFA"), ComImport()]
    [TypeLibType(TypeLibTypeFlags.FDispatchable | TypeLibTypeFlags.FDual)]
    public interface IBusTelegram {
        // Method: InitFromMessage
        [DispId(4), TypeLibFunc(TypeLibFuncFlags.FRestricted | TypeLibFuncFlags.FHidden), MethodImpl(MethodImplOptions.InternalCall)]
        void InitFromMessage([MarshalAs(UnmanagedType.Struct), In()]
        object Msg);
    }

    // INTERFACE: IBusTelegramCustom
    [GuidAttribute("401B0435-FF4A-11D3-B34B-009027434FFA"), ComImport()]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IBusTelegramCustom {
        // Method: InitFromFalconMessage
        [MethodImpl(MethodImplOptions.InternalCall)]
        void InitFromFalconMessage([In()]
        FalconInterfacesLib.FalconMessage Msg);
    }

    // INTERFACE: IBusmonClientEvent
    [GuidAttribute("401B0437-FF4A-11D3-B34B-009027434FFA"), ComImport()]
    [TypeLibType(TypeLibTypeFlags.FDispatchable)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IBusmonClientEvent {
        // Method: OnFalconMessage
        [DispId(1), MethodImpl((MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall))]
        void OnFalconMessage([MarshalAs(UnmanagedType.Struct), In()]
        object FalconMessage);
        // Method: OnTelegram
        [DispId(2), MethodImpl((MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall))]
        void OnTelegram([MarshalAs(UnmanagedType.IDispatch), In()]
        object Telegram);
    }
    /// <summary>
    /// Receives the message as a VARIANT, matching the Struct marshalling on
    /// IBusmonClientEvent.OnFalconMessage.
    /// </summary>
    [ComVisible(false)]
    public delegate void IBusmonClientEvent_OnFalconMessageEventHandler([In()]
    object FalconMessage);
    /// <summary>
    /// Kept apart from the IBusEvent telegram delegate type, so handlers for the two sources cannot
    /// be mixed up.
    /// </summary>
    [ComVisible(false)]
    public delegate void IBusmonClientEvent_OnTelegramEventHandler([In()]
    object Telegram);
    // CLASS: __Bus
    [GuidAttribute("401B0438-FF4A-11D3-B34B-009027434FFA"), ComVisible(false)]
    [ComImport()]
    [ComSourceInterfaces("FalconClientComponentsLib.IBusEvent\0\0")]
    [TypeLibType(TypeLibTypeFlags.FCanCreate)]
    [ClassInterface(ClassInterfaceType.None)]
    public class __Bus : IBus {
        // Method: CreateTelegram
        [DispId(1)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern object CreateTelegram();
        // Method: SendTelegram
        [DispId(2), MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void SendTelegram([MarshalAs(UnmanagedType.IDispatch), In()]
        object Telegram);
    }

    // CLASS: __BusmonClient
    [GuidAttribute("401B043B-FF4A-11D3-B34B-009027434FFA"), ComSourceInterfaces("FalconClientComponentsLib.IBusmonClientEvent\0\0"), TypeLibType(TypeLibTypeFlags.FCanCreate), ClassInterface(ClassInterfaceType.None), ComVisible(false)]
    [ComImport()]
    public class __BusmonClient : FalconInternalInterfacesLib.IBusmon {
        // Property: Connection
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        [DispId(1)]
        [SpecialName()]
        public virtual extern FalconInterfacesLib.IConnection get_Connection();
        /// <summary>
        /// Shares DispId 1 with get_Connection, as the put and get accessors of one COM property.
        /// </summary>
        [DispId(1)]
        [MethodImpl(MethodImplOptions.InternalCall), SpecialName()]
        public virtual extern void set_Connection([MarshalAs(UnmanagedType.Interface), In()]
        FalconInterfacesLib.IConnection pVal);
        // Property: EnableReceiveQueue
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(2), SpecialName()]
        public virtual extern FalconInternalInterfacesLib.EnableQueue get_EnableReceiveQueue();
        /// <summary>
        /// Setter of the EnableReceiveQueue property, sharing DispId 2 with its getter.
        /// </summary>
        [DispId(2)]
        [MethodImpl(MethodImplOptions.InternalCall), SpecialName()]
        public virtual extern void set_EnableReceiveQueue([In()]
        FalconInternalInterfacesLib.EnableQueue pVal);
    }
    /// <summary>
    /// Coclass with the same IGroupDataTransfer methods as __GroupDataClient but a different GUID,
    /// so creating it makes a different COM object.
    /// </summary>
    [ComImport()]
    [ClassInterface(ClassInterfaceType.None)]
    [GuidAttribute("65E55196-7829-11D4-AE85-00105AA2DD97")]
    [TypeLibType(TypeLibTypeFlags.FCanCreate)]
    [ComSourceInterfaces("FalconInterfacesLib.IClientGroupDataEvent\0\0")]
    [ComVisible(false)]
    public class __ConfirmedGroupDataClient : FalconInterfacesLib.IGroupDataTransfer {
        // Property: Connection
        [return: MarshalAs(UnmanagedType.Interface)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1), SpecialName()]
        public virtual extern FalconInterfacesLib.IConnection get_Connection();
        /// <summary>
        /// Setter of the Connection property under the same DispId as the getter; the value is
        /// marshalled as a plain interface pointer.
        /// </summary>
        [SpecialName(), DispId(1), MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void set_Connection([MarshalAs(UnmanagedType.Interface), In()]
        FalconInterfacesLib.IConnection pVal);
        // Method: Read
        [DispId(2), MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern FalconInterfacesLib.DeviceWriteError Read([MarshalAs(UnmanagedType.Struct), In()]
        object GroupAddress, [In()]
        FalconInterfacesLib.Priority Prio, [In()]
        int RoutingCnt);
        // Method: Write
        [MethodImpl(MethodImplOptions.InternalCall), DispId(3)]
        public virtual extern FalconInterfacesLib.DeviceWriteError Write([MarshalAs(UnmanagedType.Struct), In()]
        object GroupAddress, [In()]
        FalconInterfacesLib.Priority Prio, [In()]
        int RoutingCnt, [In()]
        bool Less7Bits, [In(), MarshalAs(UnmanagedType.Struct)]
        object Data);
        // Method: ReadSync
        [return: MarshalAs(UnmanagedType.Struct)]
        [MethodImpl(MethodImplOptions.InternalCall), DispId(4)]
        public virtual extern object ReadSync([MarshalAs(UnmanagedType.Struct), In()]
        object GroupAddress, [In()]
        FalconInterfacesLib.Priority Prio, [In()]
        int RoutingCnt);
        // Method: SendReadResponse
        [MethodImpl(MethodImplOptions.InternalCall), DispId(5)]
        public virtual extern FalconInterfacesLib.DeviceWriteError SendReadResponse([MarshalAs(UnmanagedType.Struct), In()]
        object GroupAddress, [In()]
        FalconInterfacesLib.Priority Prio, [In()]
        int RoutingCnt, [In()]
        bool Less7Bits, [MarshalAs(UnmanagedType.Struct), In()]
        object Data);
    }
    /// <summary>
    /// Group addresses and data cross as VARIANTs, and Read, Write and SendReadResponse return a
    /// DeviceWriteError, while ReadSync returns its value as a VARIANT.
    /// </summary>
    [ComImport()]
    [TypeLibType(TypeLibTypeFlags.FCanCreate)]
    [GuidAttribute("401B043C-FF4A-11D3-B34B-009027434FFA")]
    [ComSourceInterfaces("FalconInterfacesLib.IClientGroupDataEvent\0\0")]
    [ComVisible(false)]
    [ClassInterface(ClassInterfaceType.None)]
    public class __GroupDataClient : FalconInterfacesLib.IGroupDataTransfer {
        // Property: Connection
        [return: MarshalAs(UnmanagedType.Interface)]
        [DispId(1), SpecialName(), MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern FalconInterfacesLib.IConnection get_Connection();
        /// <summary>
        /// Put accessor of Connection, paired by DispId 1 with get_Connection above.
        /// </summary>
        [SpecialName(), DispId(1), MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void set_Connection([MarshalAs(UnmanagedType.Interface), In()]
        FalconInterfacesLib.IConnection pVal);
        // Method: Read
        [MethodImpl(MethodImplOptions.InternalCall), DispId(2)]
        public virtual extern FalconInterfacesLib.DeviceWriteError Read([MarshalAs(UnmanagedType.Struct), In()]
        object GroupAddress, [In()]
        FalconInterfacesLib.Priority Prio, [In()]
        int RoutingCnt);
        // Method: Write
        [MethodImpl(MethodImplOptions.InternalCall), DispId(3)]
        public virtual extern FalconInterfacesLib.DeviceWriteError Write([MarshalAs(UnmanagedType.Struct), In()]
        object GroupAddress, [In()]
        FalconInterfacesLib.Priority Prio, [In()]
        int RoutingCnt, [In()]
        bool Less7Bits, [MarshalAs(UnmanagedType.Struct), In()]
        object Data);
        // Method: ReadSync
        [return: MarshalAs(UnmanagedType.Struct)]
        [MethodImpl(MethodImplOptions.InternalCall), DispId(4)]
        public virtual extern object ReadSync([MarshalAs(UnmanagedType.Struct), In()]
        object GroupAddress, [In()]
        FalconInterfacesLib.Priority Prio, [In()]
        int RoutingCnt);
        // Method: SendReadResponse
        [MethodImpl(MethodImplOptions.InternalCall), DispId(5)]
        public virtual extern FalconInterfacesLib.DeviceWriteError SendReadResponse([MarshalAs(UnmanagedType.Struct), In()]
        object GroupAddress, [In()]
        FalconInterfacesLib.Priority Prio, [In()]
        int RoutingCnt, [In()]
        bool Less7Bits, [MarshalAs(UnmanagedType.Struct), In()]
        object Data);
    }
}
