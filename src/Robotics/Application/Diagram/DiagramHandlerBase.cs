/*
 * Provides the common base for DiagramService's per-notification handler objects. Each handler
 * runs on the service's dispatcher queue, reaches the service's state, partner ports and
 * subscription manager through this base, and signals through Complete when its work has drained.
 * A handler calls Increment before it posts each message that will later be retired and calls
 * Decrement as each piece finishes. Completion fires once the counter falls to the number of
 * messages left in registered joins that can no longer fire. The static helpers turn loosely typed
 * values into primitives, falling back to a default, and the list helpers return changed copies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Microsoft.Ccr.Core;
using Microsoft.Dss.ServiceModel.Dssp;
using W3C.Soap;

using xgamepad = Microsoft.Robotics.Services.Sample.XInputGamepad.Proxy;
using touchsensor = Microsoft.Robotics.Services.Sample.Lego.Nxt.TouchSensor.Proxy;
using drive = Microsoft.Robotics.Services.Drive.Proxy;

namespace Robotics.Application.Diagram
{
    partial class DiagramService
    {
        /// <summary>
        /// Common base for the notification handlers
        /// </summary>
        private class HandlerBase : CcrServiceBase
        {
            private DiagramService _service;
            /// <summary>
            /// Outstanding work units. It is changed through Interlocked because a join handler and
            /// the run iterator may run on different threads of the queue.
            /// </summary>
            private int _count;
            /// <summary>
            /// A subclass sets this when it writes to State. The service reads it after Complete
            /// fires and, if it is set, sends a Replace notification.
            /// </summary>
            private bool _stateChanged;
            /// <summary>
            /// The owning service waits on this port. Decrement posts it together with _shutdown,
            /// so waiters on either port resume.
            /// </summary>
            private Port<EmptyValue> _complete = new Port<EmptyValue>();
            /// <summary>
            /// WaitUntilComplete listens on this port, which lets a handler's own iterator wait for
            /// completion.
            /// </summary>
            private Port<EmptyValue> _shutdown = new Port<EmptyValue>();
            /// <summary>
            /// Each entry is the port array of one join. Decrement inspects these to count messages
            /// that are waiting for a partner.
            /// </summary>
            private List<Port<object>[]> _joins = new List<Port<object>[]>();

            public HandlerBase(DiagramService service, DispatcherQueue queue)
                : base(queue)
            {
                _service = service;
            }

            protected DiagramState State
            {
                // Returns the service's live state object rather than a copy, so writes through it
                // change what Get returns and what notifications carry.
                get { return _service._state; }
            }

            public bool StateChanged
            {
                get { return _stateChanged; }
                set { _stateChanged = value; }
            }

            protected xgamepad.XInputGamepadOperations XInputControllerPort
            {
                get { return _service._xInputControllerPort; }
            }

            protected touchsensor.TouchSensorOperations LegoNXTTouchSensorv2Port
            {
                get { return _service._legoNXTTouchSensorv2Port; }
            }

            protected drive.DriveOperations LegoNXTDrivev2Port
            {
                get { return _service._legoNXTDrivev2Port; }
            }

            public Port<EmptyValue> Complete
            {
                get { return _complete; }
            }

            /// <summary>
            /// Call this before posting each message that a later Decrement will retire, so the
            /// counter cannot reach its target early.
            /// </summary>
            protected void Increment()
            {
                Interlocked.Increment(ref _count);
            }

            /// <summary>
            /// Example: a registered join has port 0 empty and port 1 holding one item, so pending
            /// is 1. If _count was 2, it drops to 1, which is at most 1, and completion is
            /// signalled.
            /// </summary>
            protected void Decrement()
            {
                // messages waiting in joins that can not fire yet
                int pending = 0;
                foreach (Port<object>[] join in _joins)
                {
                    bool complete = true;
                    int count = 0;
                    foreach (Port<object> port in join)
                    {
                        // A join can fire only when every one of its ports holds an item. One
                        // empty port makes the items in its other ports stranded.
                        if (port.ItemCount != 0)
                        {
                            count += port.ItemCount;
                        }
                        else
                        {
                            complete = false;
                        }
                    }
                    if (!complete)
                    {
                        pending += count;
                    }
                }

                // Both ports are posted each time the condition holds, so a later Decrement can
                // signal again.
                if (Interlocked.Decrement(ref _count) <= pending)
                {
                    _shutdown.Post(EmptyValue.SharedInstance);
                    _complete.Post(EmptyValue.SharedInstance);
                }
            }

            /// <summary>
            /// Each call recomputes pending. A join handler passes the number of joined messages so
            /// that all of them are retired.
            /// </summary>
            protected void Decrement(int count)
            {
                for (int i = 0; i < count; i++)
                {
                    Decrement();
                }
            }

            /// <summary>
            /// Register a join before anything is posted to it. Otherwise Decrement will not count
            /// its stranded items, and completion waits for messages that may never match.
            /// </summary>
            protected void RegisterJoin(Port<object>[] join)
            {
                _joins.Add(join);
            }

            /// <summary>
            /// This is a one-shot receive. Yielding it holds the calling iterator until Decrement
            /// posts _shutdown.
            /// </summary>
            protected ITask WaitUntilComplete()
            {
                return Arbiter.Receive<EmptyValue>(false, _shutdown, NullDelegate);
            }

            protected static void NullDelegate(EmptyValue token)
            {
            }

            protected void SendNotification<T>(object notification)
                where T : DsspOperation, new()
            {
                // The notification goes through the owning service's subscription manager, so it
                // reaches the service's subscribers.
                _service.SendNotification<T>(_service._subMgr, notification);
            }

            protected void FaultHandler(Fault fault, string msg)
            {
                _service.LogError(null, msg, fault);
            }

            protected static string Stringize(object obj)
            {
                // A null value becomes an empty string instead of throwing.
                if (obj == null)
                {
                    return string.Empty;
                }
                return obj.ToString();
            }

            protected void UnhandledResponse(Fault fault)
            {
                // The fault is logged and one work unit is still retired, so a failed partner
                // reply does not stall completion.
                _service.LogError("Unhandled fault response from partner service", fault);
                Decrement();
            }

            protected void UnhandledResponse<T>(T response)
            {
                // The response content is ignored, but it counts as finished work.
                Decrement();
            }

            /// <summary>
            /// Each cast helper returns the type's default when the value is null, is not
            /// IConvertible, or throws FormatException. For example, "yes" gives false. Other
            /// exceptions, such as OverflowException or InvalidCastException, are not caught.
            /// </summary>
            protected static bool BoolCast(object obj)
            {
                if (obj is IConvertible)
                {
                    try
                    {
                        return ((IConvertible)obj).ToBoolean(CultureInfo.InvariantCulture);
                    }
                    catch (FormatException)
                    {
                    }
                }
                return false;
            }

            /// <summary>
            /// For example, "abc" gives 0, but 300 throws OverflowException because it is outside
            /// the byte range.
            /// </summary>
            protected static byte ByteCast(object obj)
            {
                if (obj is IConvertible)
                {
                    try
                    {
                        return ((IConvertible)obj).ToByte(CultureInfo.InvariantCulture);
                    }
                    catch (FormatException)
                    {
                    }
                }
                return 0;
            }

            /// <summary>
            /// A string must have exactly one character. "ab" raises FormatException and gives the
            /// null character.
            /// </summary>
            protected static char CharCast(object obj)
            {
                if (obj is IConvertible)
                {
                    try
                    {
                        return ((IConvertible)obj).ToChar(CultureInfo.InvariantCulture);
                    }
                    catch (FormatException)
                    {
                    }
                }
                return '\0';
            }

            /// <summary>
            /// Strings are parsed with the invariant culture, so "1.5" gives 1.5 whatever the
            /// thread culture.
            /// </summary>
            protected static decimal DecimalCast(object obj)
            {
                if (obj is IConvertible)
                {
                    try
                    {
                        return ((IConvertible)obj).ToDecimal(CultureInfo.InvariantCulture);
                    }
                    catch (FormatException)
                    {
                    }
                }
                return 0m;
            }

            protected static double DoubleCast(object obj)
            {
                if (obj is IConvertible)
                {
                    try
                    {
                        return ((IConvertible)obj).ToDouble(CultureInfo.InvariantCulture);
                    }
                    catch (FormatException)
                    {
                    }
                }
                return 0d;
            }

            protected static float FloatCast(object obj)
            {
                if (obj is IConvertible)
                {
                    try
                    {
                        return ((IConvertible)obj).ToSingle(CultureInfo.InvariantCulture);
                    }
                    catch (FormatException)
                    {
                    }
                }
                return 0f;
            }

            /// <summary>
            /// A double is rounded to the nearest even integer. 2.5 gives 2 and 3.5 gives 4.
            /// </summary>
            protected static int IntCast(object obj)
            {
                if (obj is IConvertible)
                {
                    try
                    {
                        return ((IConvertible)obj).ToInt32(CultureInfo.InvariantCulture);
                    }
                    catch (FormatException)
                    {
                    }
                }
                return 0;
            }

            protected static long LongCast(object obj)
            {
                if (obj is IConvertible)
                {
                    try
                    {
                        return ((IConvertible)obj).ToInt64(CultureInfo.InvariantCulture);
                    }
                    catch (FormatException)
                    {
                    }
                }
                return 0L;
            }

            protected static sbyte SByteCast(object obj)
            {
                if (obj is IConvertible)
                {
                    try
                    {
                        return ((IConvertible)obj).ToSByte(CultureInfo.InvariantCulture);
                    }
                    catch (FormatException)
                    {
                    }
                }
                return 0;
            }

            protected static short ShortCast(object obj)
            {
                if (obj is IConvertible)
                {
                    try
                    {
                        return ((IConvertible)obj).ToInt16(CultureInfo.InvariantCulture);
                    }
                    catch (FormatException)
                    {
                    }
                }
                return 0;
            }

            protected static uint UIntCast(object obj)
            {
                if (obj is IConvertible)
                {
                    try
                    {
                        return ((IConvertible)obj).ToUInt32(CultureInfo.InvariantCulture);
                    }
                    catch (FormatException)
                    {
                    }
                }
                return 0u;
            }

            protected static ulong ULongCast(object obj)
            {
                if (obj is IConvertible)
                {
                    try
                    {
                        return ((IConvertible)obj).ToUInt64(CultureInfo.InvariantCulture);
                    }
                    catch (FormatException)
                    {
                    }
                }
                return 0ul;
            }

            protected static ushort UShortCast(object obj)
            {
                if (obj is IConvertible)
                {
                    try
                    {
                        return ((IConvertible)obj).ToUInt16(CultureInfo.InvariantCulture);
                    }
                    catch (FormatException)
                    {
                    }
                }
                return 0;
            }

            /// <summary>
            /// Like the other List helpers, this copies the input first and leaves the caller's
            /// list unchanged.
            /// </summary>
            protected List<T> ListAdd<T>(List<T> list, T item)
            {
                List<T> result = new List<T>(list);
                result.Add(item);
                return result;
            }

            protected List<T> ListConcat<T>(List<T> head, List<T> tail)
            {
                List<T> result = new List<T>(head);
                result.AddRange(tail);
                return result;
            }

            /// <summary>
            /// Returns -1 when the item is absent.
            /// </summary>
            protected int ListIndex<T>(List<T> list, T item)
            {
                return list.IndexOf(item);
            }

            /// <summary>
            /// An index outside the list throws ArgumentOutOfRangeException.
            /// </summary>
            protected List<T> ListRemove<T>(List<T> list, int index)
            {
                List<T> result = new List<T>(list);
                result.RemoveAt(index);
                return result;
            }

            protected List<T> ListReverse<T>(List<T> list)
            {
                List<T> result = new List<T>(list);
                result.Reverse();
                return result;
            }

            /// <summary>
            /// Uses the default comparer, which throws InvalidOperationException when T has no
            /// comparison.
            /// </summary>
            protected List<T> ListSort<T>(List<T> list)
            {
                List<T> result = new List<T>(list);
                result.Sort();
                return result;
            }

            /// <summary>
            /// An index equal to the list's count appends the item at the end.
            /// </summary>
            protected List<T> ListInsert<T>(List<T> list, T item, int index)
            {
                List<T> result = new List<T>(list);
                result.Insert(index, item);
                return result;
            }
        }
    }
}
