// Stand-ins for the three partner devices of DiagramService and their services' proxies: the XInput gamepad,
// the LEGO NXT touch sensor and the LEGO NXT drive. The devices can't be had here: the gamepad and the touch
// sensor send their subscriber each change that they are fed, and the drive prints each power it is given.
using System.Globalization;
using System.IO;
using Microsoft.Ccr.Core;
using Microsoft.Dss.ServiceModel.Dssp;
using Stubs;
using W3C.Soap;

namespace Stubs
{
    /// <summary>
    /// A stand-in device's service: answers a subscription on its operations port by keeping the notification
    /// port, or with the fault that a test sets, and sends that port each change it is fed
    /// </summary>
    public abstract class SubscribedDevice<TOperations, TSubscribe> : CcrServiceBase
        where TOperations : PortSet, new()
        where TSubscribe : DsspOperation<SubscribeRequestType, PortSet<SubscribeResponseType, Fault>>, new()
    {
        private readonly TOperations _port = new TOperations();
        private IPort _notificationPort;

        protected SubscribedDevice()
            : base(new DispatcherQueue())
        {
            Activate(Arbiter.Receive<TSubscribe>(true, _port.PortFor<TSubscribe>(), OnSubscribe));
        }

        /// <summary>
        /// The operations port, handed to the host under the partner's name
        /// </summary>
        public TOperations Port
        {
            get { return _port; }
        }

        /// <summary>
        /// When a test sets it, a subscription is refused with this fault
        /// </summary>
        public Fault Refusal { get; set; }

        /// <summary>
        /// Posts a subscription of the notification port to the operations port and returns the port of its answer
        /// </summary>
        internal static PortSet<SubscribeResponseType, Fault> Subscribe(TOperations operations, IPort notificationPort)
        {
            TSubscribe subscribe = new TSubscribe();
            subscribe.Body = new SubscribeRequestType { NotificationPort = notificationPort };
            operations.PortFor<TSubscribe>().Post(subscribe);
            return subscribe.ResponsePort;
        }

        protected void Notify(DsspOperation change)
        {
            _notificationPort.PostUnknownType(change);
        }

        private void OnSubscribe(TSubscribe subscribe)
        {
            if (Refusal != null)
            {
                subscribe.ResponsePort.Post(Refusal);
                return;
            }
            _notificationPort = subscribe.Body.NotificationPort;
            subscribe.ResponsePort.Post(new SubscribeResponseType());
        }
    }
}

namespace Microsoft.Robotics.Services.Sample.XInputGamepad.Proxy
{
    /// <summary>
    /// The gamepad service's operations
    /// </summary>
    public class XInputGamepadOperations : PortSet<ButtonsChanged, ThumbsticksChanged, Subscribe>
    {
        public PortSet<SubscribeResponseType, Fault> Subscribe(IPort notificationPort)
        {
            return XInputGamepadDevice.Subscribe(this, notificationPort);
        }
    }

    public class Subscribe : DsspOperation<SubscribeRequestType, PortSet<SubscribeResponseType, Fault>>
    {
    }

    /// <summary>
    /// The buttons pressed
    /// </summary>
    public class Buttons
    {
        public bool A { get; set; }
    }

    public class ButtonsChanged : DsspOperation<Buttons, PortSet<DefaultUpdateResponseType, Fault>>
    {
    }

    /// <summary>
    /// The thumbsticks' positions, -1 to 1
    /// </summary>
    public class Thumbsticks
    {
        public double LeftY { get; set; }
        public double RightY { get; set; }
    }

    public class ThumbsticksChanged : DsspOperation<Thumbsticks, PortSet<DefaultUpdateResponseType, Fault>>
    {
    }

    /// <summary>
    /// Stand-in for the XInput gamepad
    /// </summary>
    public class XInputGamepadDevice : SubscribedDevice<XInputGamepadOperations, Subscribe>
    {
        /// <summary>
        /// Reports the buttons: A pressed or not
        /// </summary>
        public void PressButtons(bool a)
        {
            Notify(new ButtonsChanged { Body = new Buttons { A = a } });
        }

        /// <summary>
        /// Reports the thumbsticks
        /// </summary>
        public void MoveThumbsticks(double leftY, double rightY)
        {
            Notify(new ThumbsticksChanged { Body = new Thumbsticks { LeftY = leftY, RightY = rightY } });
        }
    }
}

namespace Microsoft.Robotics.Services.Sample.Lego.Nxt.TouchSensor.Proxy
{
    /// <summary>
    /// The touch sensor service's operations
    /// </summary>
    public class TouchSensorOperations : PortSet<TouchSensorUpdate, Subscribe>
    {
        public PortSet<SubscribeResponseType, Fault> Subscribe(IPort notificationPort)
        {
            return TouchSensorDevice.Subscribe(this, notificationPort);
        }
    }

    public class Subscribe : DsspOperation<SubscribeRequestType, PortSet<SubscribeResponseType, Fault>>
    {
    }

    /// <summary>
    /// The touch sensor's reading
    /// </summary>
    public class TouchSensorState
    {
        public bool TouchSensorOn { get; set; }
    }

    public class TouchSensorUpdate : DsspOperation<TouchSensorState, PortSet<DefaultUpdateResponseType, Fault>>
    {
    }

    /// <summary>
    /// Stand-in for the LEGO NXT touch sensor
    /// </summary>
    public class TouchSensorDevice : SubscribedDevice<TouchSensorOperations, Subscribe>
    {
        /// <summary>
        /// Reports the sensor pressed or released
        /// </summary>
        public void Touch(bool on)
        {
            Notify(new TouchSensorUpdate { Body = new TouchSensorState { TouchSensorOn = on } });
        }
    }
}

namespace Microsoft.Robotics.Services.Drive.Proxy
{
    /// <summary>
    /// The drive service's operations
    /// </summary>
    public class DriveOperations : Port<SetDrivePower>
    {
        public PortSet<DefaultUpdateResponseType, Fault> SetDrivePower(SetDrivePowerRequest body)
        {
            SetDrivePower setDrivePower = new SetDrivePower();
            setDrivePower.Body = body;
            Post(setDrivePower);
            return setDrivePower.ResponsePort;
        }
    }

    /// <summary>
    /// The power of each wheel, -1 to 1
    /// </summary>
    public class SetDrivePowerRequest
    {
        public double LeftWheelPower { get; set; }
        public double RightWheelPower { get; set; }
    }

    public class SetDrivePower : DsspOperation<SetDrivePowerRequest, PortSet<DefaultUpdateResponseType, Fault>>
    {
    }

    /// <summary>
    /// Stand-in for the LEGO NXT drive: writes each power it is given as "drive: left=L right=R"
    /// </summary>
    public class DriveDevice : CcrServiceBase
    {
        private readonly DriveOperations _port = new DriveOperations();
        private readonly TextWriter _output;

        public DriveDevice(TextWriter output)
            : base(new DispatcherQueue())
        {
            _output = output;
            Activate(Arbiter.Receive<SetDrivePower>(true, _port, OnSetDrivePower));
        }

        /// <summary>
        /// The operations port, handed to the host under the partner's name
        /// </summary>
        public DriveOperations Port
        {
            get { return _port; }
        }

        private void OnSetDrivePower(SetDrivePower setDrivePower)
        {
            _output.WriteLine(string.Format(CultureInfo.InvariantCulture, "drive: left={0} right={1}",
                setDrivePower.Body.LeftWheelPower, setDrivePower.Body.RightWheelPower));
            setDrivePower.ResponsePort.Post(DefaultUpdateResponseType.Instance);
        }
    }
}
