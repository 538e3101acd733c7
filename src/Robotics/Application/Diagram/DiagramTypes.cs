using Microsoft.Ccr.Core;
using Microsoft.Dss.Core.DsspHttp;
using Microsoft.Dss.ServiceModel.Dssp;
using W3C.Soap;

namespace Robotics.Application.Diagram
{
    /// <summary>
    /// Diagram state
    /// </summary>
    public class DiagramState
    {
        private bool _motorEnabled;

        /// <summary>
        /// Whether the thumbsticks drive the motors
        /// </summary>
        public bool MotorEnabled
        {
            get { return _motorEnabled; }
            set { _motorEnabled = value; }
        }
    }

    /// <summary>
    /// Diagram main operations port
    /// </summary>
    public class DiagramOperations : PortSet<Get, HttpGet, Replace, Subscribe, Action>
    {
    }

    /// <summary>
    /// Gets the state
    /// </summary>
    public class Get : DsspOperation<object, PortSet<DiagramState, Fault>>
    {
    }

    /// <summary>
    /// Replaces the state; also the notification that subscribers get
    /// </summary>
    public class Replace : DsspOperation<DiagramState, PortSet<DefaultReplaceResponseType, Fault>>
    {
    }

    /// <summary>
    /// Subscribes to the state's changes
    /// </summary>
    public class Subscribe : DsspOperation<SubscribeRequestType, PortSet<SubscribeResponseType, Fault>>
    {
    }

    /// <summary>
    /// Runs the diagram's action
    /// </summary>
    public class Action : DsspOperation<object, PortSet<ActionResponse, Fault>>
    {
    }

    /// <summary>
    /// The answer to Action
    /// </summary>
    public class ActionResponse
    {
    }
}
