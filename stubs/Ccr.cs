// Replacement for Microsoft.Ccr.Core, the Concurrency and Coordination Runtime (CCR) of Microsoft Robotics
// Developer Studio, which can't be had here. Written from what DiagramService calls: messages queue in ports,
// receivers fire, iterators resume. Its dispatcher has no threads of its own: a queue runs its tasks in order
// on the thread that posts to it.
using System;
using System.Collections.Generic;

namespace Microsoft.Ccr.Core
{
    /// <summary>
    /// Handler of one message
    /// </summary>
    public delegate void Handler<T>(T parameter);

    /// <summary>
    /// Iterator that yields the tasks it waits on
    /// </summary>
    public delegate IEnumerator<ITask> IteratorHandler();

    /// <summary>
    /// Iterator for one message that yields the tasks it waits on
    /// </summary>
    public delegate IEnumerator<ITask> IteratorHandler<T>(T parameter);

    /// <summary>
    /// The work of a task that has fired; it calls done when it has ended (an iterator at its end)
    /// </summary>
    internal delegate void Work(System.Action done);

    /// <summary>
    /// A message with no content
    /// </summary>
    public sealed class EmptyValue
    {
        /// <summary>
        /// The one instance
        /// </summary>
        public static readonly EmptyValue SharedInstance = new EmptyValue();
    }

    /// <summary>
    /// A message that tells of success
    /// </summary>
    public sealed class SuccessResult
    {
    }

    /// <summary>
    /// A receiver, choice, join or interleave that waits on ports
    /// </summary>
    public interface ITask
    {
        /// <summary>
        /// Starts waiting; each time the task fires, its work is handed to run
        /// </summary>
        internal void Activate(DispatcherQueue queue, Action<Work> run);
    }

    /// <summary>
    /// A port that can take a message whose type is known only when it runs
    /// </summary>
    public interface IPort
    {
        /// <summary>
        /// Posts the message where its type is taken; false when it is taken nowhere
        /// </summary>
        internal bool PostUnknownType(object item);
    }

    /// <summary>
    /// Tasks queued to run in order, on the thread that posts; a task queued while the queue runs waits its turn
    /// </summary>
    public class DispatcherQueue
    {
        private readonly Queue<System.Action> _tasks = new Queue<System.Action>();
        private bool _running;

        internal void Enqueue(System.Action task)
        {
            lock (_tasks)
            {
                _tasks.Enqueue(task);
                if (_running)
                {
                    return;
                }
                _running = true;
            }
            while (true)
            {
                System.Action next;
                lock (_tasks)
                {
                    if (_tasks.Count == 0)
                    {
                        _running = false;
                        return;
                    }
                    next = _tasks.Dequeue();
                }
                next();
            }
        }

        internal void Run(IEnumerator<ITask> iterator, System.Action done)
        {
            if (iterator.MoveNext())
            {
                iterator.Current.Activate(this, work => Enqueue(() => work(() => Run(iterator, done))));
            }
            else
            {
                done();
            }
        }
    }

    internal interface IReceiverPort
    {
        void Attach(ReceiverTask receiver);
        void Detach(ReceiverTask receiver);
    }

    /// <summary>
    /// A queue of messages of one type
    /// </summary>
    public class Port<T> : IPort, IReceiverPort
    {
        private readonly Queue<T> _items = new Queue<T>();
        private readonly List<ReceiverTask> _receivers = new List<ReceiverTask>();

        /// <summary>
        /// Messages posted and not yet taken by a receiver
        /// </summary>
        public int ItemCount
        {
            get { lock (_items) { return _items.Count; } }
        }

        /// <summary>
        /// Queues the message and tells the receivers
        /// </summary>
        public void Post(T item)
        {
            lock (_items)
            {
                _items.Enqueue(item);
            }
            ReceiverTask[] receivers;
            lock (_receivers)
            {
                receivers = _receivers.ToArray();
            }
            foreach (ReceiverTask receiver in receivers)
            {
                receiver.Notify();
            }
        }

        bool IPort.PostUnknownType(object item)
        {
            if (item is T)
            {
                Post((T)item);
                return true;
            }
            return false;
        }

        internal bool TryTake(out T item)
        {
            lock (_items)
            {
                if (_items.Count == 0)
                {
                    item = default(T);
                    return false;
                }
                item = _items.Dequeue();
                return true;
            }
        }

        void IReceiverPort.Attach(ReceiverTask receiver)
        {
            lock (_receivers)
            {
                _receivers.Add(receiver);
            }
        }

        void IReceiverPort.Detach(ReceiverTask receiver)
        {
            lock (_receivers)
            {
                _receivers.Remove(receiver);
            }
        }
    }

    /// <summary>
    /// Ports of several message types
    /// </summary>
    public class PortSet : IPort
    {
        private readonly IPort[] _ports;

        internal PortSet(params IPort[] ports)
        {
            _ports = ports;
        }

        bool IPort.PostUnknownType(object item)
        {
            foreach (IPort port in _ports)
            {
                if (port.PostUnknownType(item))
                {
                    return true;
                }
            }
            return false;
        }

        internal Port<T> PortFor<T>()
        {
            foreach (IPort port in _ports)
            {
                if (port is Port<T>)
                {
                    return (Port<T>)port;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Ports of two message types
    /// </summary>
    public class PortSet<T0, T1> : PortSet
    {
        public PortSet() : base(new Port<T0>(), new Port<T1>()) { }
        public void Post(T0 item) { PortFor<T0>().Post(item); }
        public void Post(T1 item) { PortFor<T1>().Post(item); }
        public static implicit operator Port<T0>(PortSet<T0, T1> portSet) { return portSet.PortFor<T0>(); }
        public static implicit operator Port<T1>(PortSet<T0, T1> portSet) { return portSet.PortFor<T1>(); }
    }

    /// <summary>
    /// Ports of three message types
    /// </summary>
    public class PortSet<T0, T1, T2> : PortSet
    {
        public PortSet() : base(new Port<T0>(), new Port<T1>(), new Port<T2>()) { }
        public static implicit operator Port<T0>(PortSet<T0, T1, T2> portSet) { return portSet.PortFor<T0>(); }
        public static implicit operator Port<T1>(PortSet<T0, T1, T2> portSet) { return portSet.PortFor<T1>(); }
    }

    /// <summary>
    /// Ports of five message types
    /// </summary>
    public class PortSet<T0, T1, T2, T3, T4> : PortSet
    {
        public PortSet() : base(new Port<T0>(), new Port<T1>(), new Port<T2>(), new Port<T3>(), new Port<T4>()) { }
        public void Post(T0 item) { PortFor<T0>().Post(item); }
        public void Post(T1 item) { PortFor<T1>().Post(item); }
        public void Post(T2 item) { PortFor<T2>().Post(item); }
        public void Post(T3 item) { PortFor<T3>().Post(item); }
        public void Post(T4 item) { PortFor<T4>().Post(item); }
    }

    /// <summary>
    /// A task that waits on ports: when its messages are there it takes them and hands on their work,
    /// once or, with persist, each time
    /// </summary>
    internal abstract class ReceiverTask : ITask
    {
        private readonly bool _persist;
        private readonly IReceiverPort[] _ports;
        private Action<Work> _run;
        private bool _fired;

        protected ReceiverTask(bool persist, params IReceiverPort[] ports)
        {
            _persist = persist;
            _ports = ports;
        }

        protected DispatcherQueue Queue { get; private set; }

        /// <summary>
        /// Takes the messages if they are all there and returns their work; null if not
        /// </summary>
        protected abstract Work Take();

        protected static Work Call<TMessage>(Handler<TMessage> handler, TMessage message)
        {
            return done => { handler(message); done(); };
        }

        void ITask.Activate(DispatcherQueue queue, Action<Work> run)
        {
            Queue = queue;
            _run = run;
            foreach (IReceiverPort port in _ports)
            {
                port.Attach(this);
            }
            Notify();
        }

        public void Notify()
        {
            while (true)
            {
                Work work;
                lock (this)
                {
                    if (_fired || (work = Take()) == null)
                    {
                        return;
                    }
                    _fired = !_persist;
                }
                if (_fired)
                {
                    foreach (IReceiverPort port in _ports)
                    {
                        port.Detach(this);
                    }
                }
                _run(work);
            }
        }
    }

    /// <summary>
    /// Hands a message of one port to a handler or an iterator
    /// </summary>
    internal sealed class Receiver<T> : ReceiverTask
    {
        private readonly Port<T> _port;
        private readonly Handler<T> _handler;
        private readonly IteratorHandler<T> _iterator;

        internal Receiver(bool persist, Port<T> port, Handler<T> handler, IteratorHandler<T> iterator)
            : base(persist, port)
        {
            _port = port;
            _handler = handler;
            _iterator = iterator;
        }

        protected override Work Take()
        {
            T item;
            if (!_port.TryTake(out item))
            {
                return null;
            }
            if (_iterator != null)
            {
                return done => Queue.Run(_iterator(item), done);
            }
            return Call(_handler, item);
        }
    }

    /// <summary>
    /// Hands the first message of either port of a pair to that port's handler
    /// </summary>
    internal sealed class Choice<T0, T1> : ReceiverTask
    {
        private readonly Port<T0> _port0;
        private readonly Port<T1> _port1;
        private readonly Handler<T0> _handler0;
        private readonly Handler<T1> _handler1;

        internal Choice(Port<T0> port0, Port<T1> port1, Handler<T0> handler0, Handler<T1> handler1)
            : base(false, port0, port1)
        {
            _port0 = port0;
            _port1 = port1;
            _handler0 = handler0;
            _handler1 = handler1;
        }

        protected override Work Take()
        {
            T0 item0;
            T1 item1;
            if (_port0.TryTake(out item0))
            {
                return Call(_handler0, item0);
            }
            if (_port1.TryTake(out item1))
            {
                return Call(_handler1, item1);
            }
            return null;
        }
    }

    /// <summary>
    /// Join: fires when every port holds a message, takes one from each and hands them on in port order.
    /// A message waits in its port, counted by ItemCount, until the join takes it.
    /// </summary>
    internal sealed class MultiplePortReceiver<T> : ReceiverTask
    {
        private readonly Port<T>[] _ports;
        private readonly Handler<T[]> _handler;

        internal MultiplePortReceiver(bool persist, Port<T>[] ports, Handler<T[]> handler)
            : base(persist, ports)
        {
            _ports = ports;
            _handler = handler;
        }

        protected override Work Take()
        {
            if (Array.Exists(_ports, port => port.ItemCount == 0))
            {
                return null;
            }
            T[] items = new T[_ports.Length];
            for (int i = 0; i < _ports.Length; i++)
            {
                _ports[i].TryTake(out items[i]);
            }
            return Call(_handler, items);
        }
    }

    /// <summary>
    /// Creates the tasks that wait on ports
    /// </summary>
    public static class Arbiter
    {
        /// <summary>
        /// Starts a task on a queue
        /// </summary>
        public static void Activate(DispatcherQueue queue, ITask task)
        {
            task.Activate(queue, work => queue.Enqueue(() => work(() => { })));
        }

        /// <summary>
        /// Hands one message (or, with persist, each message) of the port to the handler
        /// </summary>
        public static ITask Receive<T>(bool persist, Port<T> port, Handler<T> handler)
        {
            return new Receiver<T>(persist, port, handler, null);
        }

        /// <summary>
        /// Runs the iterator for one message (or, with persist, for each message) of the port
        /// </summary>
        public static ITask ReceiveWithIterator<T>(bool persist, Port<T> port, IteratorHandler<T> handler)
        {
            return new Receiver<T>(persist, port, null, handler);
        }

        /// <summary>
        /// Runs the handler of whichever answer of the pair comes first
        /// </summary>
        public static ITask Choice<T0, T1>(PortSet<T0, T1> resultPort, Handler<T0> handler0, Handler<T1> handler1)
        {
            return new Choice<T0, T1>(resultPort, resultPort, handler0, handler1);
        }

        /// <summary>
        /// Fires when every port holds a message, with one message of each in port order
        /// </summary>
        public static ITask MultiplePortReceive<T>(bool persist, Port<T>[] ports, Handler<T[]> handler)
        {
            return new MultiplePortReceiver<T>(persist, ports, handler);
        }
    }

    /// <summary>
    /// Receivers of which each runs alone
    /// </summary>
    public class ExclusiveReceiverGroup
    {
        internal readonly ITask[] Receivers;

        public ExclusiveReceiverGroup(params ITask[] receivers)
        {
            Receivers = receivers;
        }
    }

    /// <summary>
    /// Receivers that run together, but never while an exclusive one runs
    /// </summary>
    public class ConcurrentReceiverGroup
    {
        internal readonly ITask[] Receivers;

        public ConcurrentReceiverGroup(params ITask[] receivers)
        {
            Receivers = receivers;
        }
    }

    /// <summary>
    /// Runs the work of its receivers in the order it fired: an exclusive one alone, concurrent ones together.
    /// An iterator holds its place until it ends.
    /// </summary>
    public class Interleave : ITask
    {
        private readonly List<ITask> _exclusive = new List<ITask>();
        private readonly List<ITask> _concurrent = new List<ITask>();
        private readonly Queue<KeyValuePair<bool, Work>> _pending = new Queue<KeyValuePair<bool, Work>>();
        private DispatcherQueue _queue;
        private bool _exclusiveRunning;
        private int _concurrentRunning;

        public Interleave(ExclusiveReceiverGroup exclusive, ConcurrentReceiverGroup concurrent)
        {
            _exclusive.AddRange(exclusive.Receivers);
            _concurrent.AddRange(concurrent.Receivers);
        }

        /// <summary>
        /// Adds the receivers of another interleave to this one's
        /// </summary>
        public void CombineWith(Interleave other)
        {
            _exclusive.AddRange(other._exclusive);
            _concurrent.AddRange(other._concurrent);
            if (_queue != null)
            {
                Activate(other._exclusive, other._concurrent);
            }
        }

        void ITask.Activate(DispatcherQueue queue, Action<Work> run)
        {
            _queue = queue;
            Activate(_exclusive, _concurrent);
        }

        private void Activate(List<ITask> exclusive, List<ITask> concurrent)
        {
            foreach (ITask receiver in exclusive)
            {
                receiver.Activate(_queue, work => Submit(true, work));
            }
            foreach (ITask receiver in concurrent)
            {
                receiver.Activate(_queue, work => Submit(false, work));
            }
        }

        private void Submit(bool exclusive, Work work)
        {
            lock (_pending)
            {
                _pending.Enqueue(new KeyValuePair<bool, Work>(exclusive, work));
            }
            Pump();
        }

        private void Pump()
        {
            List<KeyValuePair<bool, Work>> starting = new List<KeyValuePair<bool, Work>>();
            lock (_pending)
            {
                while (_pending.Count > 0 && !_exclusiveRunning && !(_pending.Peek().Key && _concurrentRunning > 0))
                {
                    KeyValuePair<bool, Work> next = _pending.Dequeue();
                    if (next.Key)
                    {
                        _exclusiveRunning = true;
                    }
                    else
                    {
                        _concurrentRunning++;
                    }
                    starting.Add(next);
                }
            }
            foreach (KeyValuePair<bool, Work> next in starting)
            {
                _queue.Enqueue(() => next.Value(() => Release(next.Key)));
            }
        }

        private void Release(bool exclusive)
        {
            lock (_pending)
            {
                if (exclusive)
                {
                    _exclusiveRunning = false;
                }
                else
                {
                    _concurrentRunning--;
                }
            }
            Pump();
        }
    }

    /// <summary>
    /// Base of a class whose handlers run on one dispatcher queue
    /// </summary>
    public class CcrServiceBase
    {
        private readonly DispatcherQueue _taskQueue;

        public CcrServiceBase(DispatcherQueue taskQueue)
        {
            _taskQueue = taskQueue;
        }

        internal DispatcherQueue TaskQueue
        {
            get { return _taskQueue; }
        }

        /// <summary>
        /// Starts a task on this queue
        /// </summary>
        protected void Activate(ITask task)
        {
            Arbiter.Activate(_taskQueue, task);
        }

        /// <summary>
        /// Runs an iterator on this queue; a task it yields is started and the iterator resumes once it has fired
        /// </summary>
        protected void SpawnIterator(IteratorHandler handler)
        {
            _taskQueue.Enqueue(() => _taskQueue.Run(handler(), () => { }));
        }

        /// <summary>
        /// Runs an iterator for a message on this queue
        /// </summary>
        protected void SpawnIterator<T>(T item, IteratorHandler<T> handler)
        {
            _taskQueue.Enqueue(() => _taskQueue.Run(handler(item), () => { }));
        }
    }
}
