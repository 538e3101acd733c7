// Stand-in for the DSS host (DssHost) of Microsoft Robotics Developer Studio and the DSS types that
// DiagramService calls (Microsoft.Dss.*, W3C.Soap). It can't be had here: this does the host's part for one
// service, from what the service and its example call, with the parts that the jobs pass through working for real.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;
using Microsoft.Ccr.Core;
using Microsoft.Dss.Core.Attributes;
using Microsoft.Dss.ServiceModel.Dssp;
using Microsoft.Dss.ServiceModel.DsspServiceBase;
using Microsoft.Dss.Services.SubscriptionManager;
using W3C.Soap;

namespace W3C.Soap
{
    /// <summary>
    /// A fault that answers an operation
    /// </summary>
    public class Fault
    {
    }
}

namespace Microsoft.Dss.Core.Attributes
{
    /// <summary>
    /// The service's contract identifier
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ContractAttribute : Attribute
    {
        public ContractAttribute(string identifier) { }
    }

    /// <summary>
    /// The state field that a manifest may set; the host leaves it
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class InitialStatePartnerAttribute : Attribute
    {
        public bool Optional { get; set; }
    }

    /// <summary>
    /// The service's main port
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class ServicePortAttribute : Attribute
    {
        public ServicePortAttribute(string path) { }
        public bool AllowMultipleInstances { get; set; }
    }

    /// <summary>
    /// How the host finds a partner
    /// </summary>
    public enum PartnerCreationPolicy
    {
        CreateAlways,
        UseExisting,
    }

    /// <summary>
    /// A partner port field, connected by the host under the partner's name
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class PartnerAttribute : Attribute
    {
        public PartnerAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
        public string Contract { get; set; }
        public PartnerCreationPolicy CreationPolicy { get; set; }
    }

    /// <summary>
    /// Whether a handler runs alone or beside other concurrent ones
    /// </summary>
    public enum ServiceHandlerBehavior
    {
        Concurrent,
        Exclusive,
    }

    /// <summary>
    /// A handler of the main port's messages of its parameter's type
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ServiceHandlerAttribute : Attribute
    {
        public ServiceHandlerAttribute(ServiceHandlerBehavior behavior)
        {
            Behavior = behavior;
        }

        public ServiceHandlerBehavior Behavior { get; private set; }
    }
}

namespace Microsoft.Dss.Core.DsspHttp
{
    /// <summary>
    /// HTTP GET of the service
    /// </summary>
    public class HttpGet : DsspOperation<object, PortSet<HttpResponseType, Fault>>
    {
    }

    /// <summary>
    /// The answer to an HTTP GET
    /// </summary>
    public class HttpResponseType
    {
        public HttpResponseType(object state)
        {
            State = state;
        }

        /// <summary>
        /// The state that the response carries
        /// </summary>
        public object State { get; private set; }
    }
}

namespace Microsoft.Dss.ServiceModel.Dssp
{
    /// <summary>
    /// A message with a body
    /// </summary>
    public class DsspOperation
    {
        public object Body { get; set; }
    }

    /// <summary>
    /// A message with a typed body and the port that answers it
    /// </summary>
    public class DsspOperation<TBody, TResponse> : DsspOperation
        where TResponse : new()
    {
        private readonly TResponse _responsePort = new TResponse();

        public new TBody Body
        {
            get { return (TBody)base.Body; }
            set { base.Body = value; }
        }

        public TResponse ResponsePort
        {
            get { return _responsePort; }
        }
    }

    /// <summary>
    /// A subscription: who subscribes, and the port its notifications go to
    /// </summary>
    public class SubscribeRequestType
    {
        public string Subscriber { get; set; }
        public IPort NotificationPort { get; set; }
    }

    /// <summary>
    /// The answer to a subscription
    /// </summary>
    public class SubscribeResponseType
    {
    }

    /// <summary>
    /// The answer to a replace
    /// </summary>
    public class DefaultReplaceResponseType
    {
        public static readonly DefaultReplaceResponseType Instance = new DefaultReplaceResponseType();
    }

    /// <summary>
    /// The answer to an update
    /// </summary>
    public class DefaultUpdateResponseType
    {
        public static readonly DefaultUpdateResponseType Instance = new DefaultUpdateResponseType();
    }

    /// <summary>
    /// The port by which the host creates a service
    /// </summary>
    public class DsspServiceCreationPort
    {
    }
}

namespace Microsoft.Dss.Services.SubscriptionManager
{
    /// <summary>
    /// Stand-in for the subscription manager service (partner SubMgr): keeps the subscribers and hands each
    /// notification to all of them, or to the one named
    /// </summary>
    public class SubscriptionManagerPort
    {
        private readonly List<SubscribeRequestType> _subscribers = new List<SubscribeRequestType>();

        internal void Add(SubscribeRequestType subscriber)
        {
            lock (_subscribers)
            {
                _subscribers.Add(subscriber);
            }
        }

        internal void Notify(DsspOperation notification, string subscriber)
        {
            SubscribeRequestType[] subscribers;
            lock (_subscribers)
            {
                subscribers = _subscribers.ToArray();
            }
            foreach (SubscribeRequestType request in subscribers)
            {
                if (subscriber == null || subscriber == request.Subscriber)
                {
                    request.NotificationPort.PostUnknownType(notification);
                }
            }
        }
    }
}

namespace Microsoft.Dss.ServiceModel.DsspServiceBase
{
    /// <summary>
    /// What the host gives a service to run on
    /// </summary>
    public class ServiceEnvironment
    {
        internal ServiceEnvironment(DispatcherQueue taskQueue)
        {
            TaskQueue = taskQueue;
        }

        public DispatcherQueue TaskQueue { get; private set; }
    }

    /// <summary>
    /// Base of a DSS service
    /// </summary>
    public class DsspServiceBase : CcrServiceBase
    {
        private readonly ServiceEnvironment _environment;
        private Interleave _mainPortInterleave;
        private bool _startFailed;

        public DsspServiceBase(DsspServiceCreationPort creationPort)
            : base(new DispatcherQueue())
        {
            _environment = new ServiceEnvironment(TaskQueue);
        }

        protected ServiceEnvironment Environment
        {
            get { return _environment; }
        }

        /// <summary>
        /// The interleave of the main port's handlers, once Start has activated them
        /// </summary>
        protected Interleave MainPortInterleave
        {
            get { return _mainPortInterleave; }
        }

        internal bool StartService()
        {
            Start();
            return !_startFailed;
        }

        internal PortSet MainPort
        {
            get
            {
                FieldInfo[] fields = GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                return (PortSet)Array.Find(fields, candidate => candidate.IsDefined(typeof(ServicePortAttribute))).GetValue(this);
            }
        }

        /// <summary>
        /// Activates each [ServiceHandler] method on the main port for the messages of its parameter's type,
        /// exclusive or concurrent as it is marked
        /// </summary>
        protected virtual void Start()
        {
            PortSet mainPort = MainPort;
            List<ITask> exclusive = new List<ITask>();
            List<ITask> concurrent = new List<ITask>();
            MethodInfo receive = typeof(DsspServiceBase).GetMethod("HandlerReceiver", BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (MethodInfo method in GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                ServiceHandlerAttribute handler = method.GetCustomAttribute<ServiceHandlerAttribute>();
                if (handler != null)
                {
                    Type message = method.GetParameters()[0].ParameterType;
                    ITask receiver = (ITask)receive.MakeGenericMethod(message).Invoke(this, new object[] { mainPort, method });
                    (handler.Behavior == ServiceHandlerBehavior.Exclusive ? exclusive : concurrent).Add(receiver);
                }
            }
            _mainPortInterleave = new Interleave(new ExclusiveReceiverGroup(exclusive.ToArray()), new ConcurrentReceiverGroup(concurrent.ToArray()));
            Activate(_mainPortInterleave);
        }

        private ITask HandlerReceiver<T>(PortSet mainPort, MethodInfo method)
        {
            IteratorHandler<T> handler = (IteratorHandler<T>)Delegate.CreateDelegate(typeof(IteratorHandler<T>), this, method);
            return Arbiter.ReceiveWithIterator<T>(true, mainPort.PortFor<T>(), handler);
        }

        /// <summary>
        /// Ends the start in failure: the host learns it
        /// </summary>
        protected void StartFailed()
        {
            _startFailed = true;
        }

        protected void EmptyHandler<T>(T message)
        {
        }

        protected void LogError(string message, Fault fault)
        {
            Console.Error.WriteLine(message);
        }

        protected void LogError(XmlQualifiedName category, string message, Fault fault)
        {
            LogError(message, fault);
        }

        /// <summary>
        /// Tells every subscriber: a T with the body
        /// </summary>
        protected void SendNotification<T>(SubscriptionManagerPort subMgr, object body)
            where T : DsspOperation, new()
        {
            SendNotification<T>(subMgr, null, body);
        }

        /// <summary>
        /// Tells every subscriber: the operation itself
        /// </summary>
        protected void SendNotification<T>(SubscriptionManagerPort subMgr, T operation)
            where T : DsspOperation, new()
        {
            subMgr.Notify(operation, null);
        }

        /// <summary>
        /// Tells the named subscriber: a T with the body
        /// </summary>
        protected void SendNotification<T>(SubscriptionManagerPort subMgr, string subscriber, object body)
            where T : DsspOperation, new()
        {
            T notification = new T();
            notification.Body = body;
            subMgr.Notify(notification, subscriber);
        }

        /// <summary>
        /// Adds the subscriber to the subscription manager and answers the subscription
        /// </summary>
        protected PortSet<SuccessResult, Exception> SubscribeHelper(SubscriptionManagerPort subMgr, SubscribeRequestType request,
            PortSet<SubscribeResponseType, Fault> responsePort)
        {
            PortSet<SuccessResult, Exception> result = new PortSet<SuccessResult, Exception>();
            subMgr.Add(request);
            responsePort.Post(new SubscribeResponseType());
            result.Post(new SuccessResult());
            return result;
        }
    }
}

namespace Microsoft.Dss.Hosting
{
    /// <summary>
    /// Stand-in for the DSS host: creates a service, connects its partners by name, starts it
    /// </summary>
    public static class DssHost
    {
        /// <summary>
        /// Creates the service with a creation port, connects each [Partner] field to the port handed under its
        /// partner name (a CreateAlways partner is created), starts the service and hands out its main port.
        /// Returns false when the start failed.
        /// </summary>
        public static bool Start<TPort>(Func<DsspServiceCreationPort, DsspServiceBase> create, IDictionary<string, object> partners, out TPort mainPort)
        {
            DsspServiceBase service = create(new DsspServiceCreationPort());
            foreach (FieldInfo field in service.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                PartnerAttribute partner = field.GetCustomAttribute<PartnerAttribute>();
                object port;
                if (partner != null && partner.CreationPolicy == PartnerCreationPolicy.CreateAlways)
                {
                    field.SetValue(service, Activator.CreateInstance(field.FieldType));
                }
                else if (partner != null && partners.TryGetValue(partner.Name, out port))
                {
                    field.SetValue(service, port);
                }
            }
            bool started = service.StartService();
            mainPort = (TPort)(object)service.MainPort;
            return started;
        }
    }
}
