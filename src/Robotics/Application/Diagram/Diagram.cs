using Microsoft.Ccr.Core;
using Microsoft.Dss.Core;
using Microsoft.Dss.Core.Attributes;
using Microsoft.Dss.Core.DsspHttp;
using Microsoft.Dss.ServiceModel.Dssp;
using Microsoft.Dss.ServiceModel.DsspServiceBase;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using submgr = Microsoft.Dss.Services.SubscriptionManager;
using W3C.Soap;
using xgamepad = Microsoft.Robotics.Services.Sample.XInputGamepad.Proxy;
using touchsensor = Microsoft.Robotics.Services.Sample.Lego.Nxt.TouchSensor.Proxy;
using drive = Microsoft.Robotics.Services.Drive.Proxy;


namespace Robotics.Application.Diagram
{
    /// <summary>
    /// Implementation class for Diagram
    /// </summary>
    [Description("A user defined activity.")]
    [Contract("http://schemas.tempuri.org/2008/04/application/diagram.html")]
    [DisplayName("Application")]
    public partial class DiagramService : DsspServiceBase
    {
        /// <summary>
        /// _state
        /// </summary>
        [InitialStatePartner(Optional = true)]
        private DiagramState _state = null;
        
        /// <summary>
        /// _main Port
        /// </summary>
        [ServicePort("/Application", AllowMultipleInstances=false)]
        private DiagramOperations _mainPort = new DiagramOperations();
        #region Partners
        [Partner("SubMgr", Contract = "http://schemas.microsoft.com/xw/2005/01/subscriptionmanager.html", CreationPolicy = PartnerCreationPolicy.CreateAlways)]
        private submgr.SubscriptionManagerPort _subMgr = new submgr.SubscriptionManagerPort();
        
        [Partner("XInputController", Contract = "http://schemas.microsoft.com/robotics/2006/09/xinputgamepad.html", CreationPolicy = PartnerCreationPolicy.UseExisting)]
        private xgamepad.XInputGamepadOperations _xInputControllerPort = new xgamepad.XInputGamepadOperations();
        private xgamepad.XInputGamepadOperations _xInputControllerNotify = new xgamepad.XInputGamepadOperations();
        
        [Partner("LegoNXTTouchSensorv2", Contract = "http://schemas.microsoft.com/robotics/2007/07/lego/nxt/touchsensor.html", CreationPolicy = PartnerCreationPolicy.UseExisting)]
        private touchsensor.TouchSensorOperations _legoNXTTouchSensorv2Port = new touchsensor.TouchSensorOperations();
        private touchsensor.TouchSensorOperations _legoNXTTouchSensorv2Notify = new touchsensor.TouchSensorOperations();
        
        [Partner("LegoNXTDrivev2", Contract = "http://schemas.microsoft.com/robotics/2006/05/drive.html", CreationPolicy = PartnerCreationPolicy.UseExisting)]
        private drive.DriveOperations _legoNXTDrivev2Port = new drive.DriveOperations();
        #endregion
    
        /// <summary>
        /// Default Service Constructor
        /// </summary>
        public DiagramService(DsspServiceCreationPort creationPort) : 
                base(creationPort)
        {
        }

        /// <summary>
        /// Service Start
        /// </summary>
        protected override void Start()
        {
            if (_state == null)
            {
                // Load the initial configuration state for this service
                _state = new DiagramState();
            }
            

            SpawnIterator(DoStart);
        }

        /// <summary>
        /// This method subscribes to the xgamepad and touchsensor services and then activates the receivers
        /// which manage notifications from XInput Controller service and LEGO NXT Touch Sensor sensor service
        /// </summary>
        /// <returns></returns>
        IEnumerator<ITask> DoStart()
        {
            W3C.Soap.Fault subscribeFault = null;

            yield return Arbiter.Choice<SubscribeResponseType, W3C.Soap.Fault>(
                _xInputControllerPort.Subscribe(_xInputControllerNotify),
                EmptyHandler<SubscribeResponseType>,
                delegate(W3C.Soap.Fault fault)
                {
                    subscribeFault = fault;
                }
            );

            // If there is a fault, log the issue and then stop the service
            if (subscribeFault != null)
            {
                LogError("Failed to subscribe to program.XInputGamepadService.XInputController", subscribeFault);
                StartFailed();
                yield break;
            }

            yield return Arbiter.Choice<SubscribeResponseType, W3C.Soap.Fault>(
                _legoNXTTouchSensorv2Port.Subscribe(_legoNXTTouchSensorv2Notify),
                EmptyHandler<SubscribeResponseType>,
                delegate(W3C.Soap.Fault fault)
                {
                    subscribeFault = fault;
                }
            );

            // If there is a fault, log the issue and then stop the service
            if (subscribeFault != null)
            {
                LogError("Failed to subscribe to program.NxtTouchSensor.LegoNXTTouchSensorv2", subscribeFault);
                StartFailed();
                yield break;
            }

            StartHandlers();

            MainPortInterleave.CombineWith(new Interleave(
                    new ExclusiveReceiverGroup(
                        Arbiter.ReceiveWithIterator<xgamepad.ButtonsChanged>(true, _xInputControllerNotify, XInputControllerButtonsChangedHandler) 
, Arbiter.ReceiveWithIterator<touchsensor.TouchSensorUpdate>(true, _legoNXTTouchSensorv2Notify, LegoNXTTouchSensorv2TouchSensorUpdateHandler) 
                        ),
                        new ConcurrentReceiverGroup(
                            Arbiter.ReceiveWithIterator<xgamepad.ThumbsticksChanged>(true,_xInputControllerNotify,XInputControllerThumbsticksChangedHandler)
                        )
                    ) );
        }
        
        void StartHandlers()
        {
            base.Start();
        }
        
        #region Handlers



        /// <summary>
        /// Get Handler
        /// </summary>
        /// <param name="get"></param>
        /// <returns></returns>
        [ServiceHandler(ServiceHandlerBehavior.Concurrent)]
        public virtual IEnumerator<ITask> GetHandler(Get get)
        {
            get.ResponsePort.Post(_state);
            yield break;
        }
        
        /// <summary>
        /// HTTP Get Handler
        /// </summary>
        /// <param name="httpGet"></param>
        /// <returns></returns>
        [ServiceHandler(ServiceHandlerBehavior.Concurrent)]
        public virtual IEnumerator<ITask> HttpGetHandler(HttpGet httpGet)
        {
            httpGet.ResponsePort.Post(new HttpResponseType(_state));
            yield break;
        }
        
        /// <summary>
        /// Replace Handler
        /// </summary>
        /// <param name="replace"></param>
        /// <returns></returns>
        [ServiceHandler(ServiceHandlerBehavior.Exclusive)]
        public virtual IEnumerator<ITask> ReplaceHandler(Replace replace)
        {
            _state = replace.Body;
            replace.ResponsePort.Post(DefaultReplaceResponseType.Instance);
            SendNotification<Replace>(_subMgr, replace);
            yield break;
        }

        /// <summary>
        /// Subscribe Handler
        /// </summary>
        /// <param name="subscribe"></param>
        /// <returns></returns>
        [ServiceHandler(ServiceHandlerBehavior.Concurrent)]
        public virtual IEnumerator<ITask> SubscribeHandler(Subscribe subscribe)
        {
            SubscribeRequestType request = subscribe.Body;
            yield return Arbiter.Choice(
                            SubscribeHelper(_subMgr, request, subscribe.ResponsePort),
                            delegate(SuccessResult success)
                            {
                                SendNotification<Replace>(_subMgr, request.Subscriber, _state);
                            },
                            delegate(Exception e)
                            {
                            }
                        );

            yield break;
        }
        

        /// <summary>
        /// Action Handler
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        [ServiceHandler(ServiceHandlerBehavior.Concurrent)]
        public virtual IEnumerator<ITask> ActionHandler(Action message)
        {
            message.ResponsePort.Post(new ActionResponse());
            yield break;
        }

        /// <summary>
        /// This method handles the notification from XInput Controller Buttons
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        IEnumerator<ITask> XInputControllerButtonsChangedHandler(xgamepad.ButtonsChanged message)
        {
            // This iterator executes in the same queue as the main interleave. To avoid blocking the
            // main interleave, this spawns a new iterator.
            OnXInputControllerButtonsChangedHandler handler = new OnXInputControllerButtonsChangedHandler(this, Environment.TaskQueue);
            SpawnIterator<xgamepad.ButtonsChanged>(message, handler.RunHandler);

            yield return Arbiter.Receive(false, handler.Complete, EmptyHandler<EmptyValue>);

            if (handler.StateChanged)
            {
                SendNotification<Replace>(_subMgr, _state);
            }
            
        }
        

        /// <summary>
        /// Handles ThumbstickChanged notifications from xgamepad
        /// Publishes join order of (<see cref="DiagramState"/>)
        /// </summary>
        IEnumerator<ITask> XInputControllerThumbsticksChangedHandler(xgamepad.ThumbsticksChanged message)
        {
            OnXInputControllerThumbsticksChangedHandler handler = new OnXInputControllerThumbsticksChangedHandler(this, Environment.TaskQueue);
            return handler.RunHandler(message);
        }

        /// <summary>
        /// This method handles the notification from LEGO NXT Touch Sensor sensor service
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        IEnumerator<ITask> LegoNXTTouchSensorv2TouchSensorUpdateHandler(touchsensor.TouchSensorUpdate message)
        {
            // This iterator executes in the same queue as the main interleave. To avoid blocking the
            // main interleave, this spawns a new iterator.
            OnLegoNXTTouchSensorv2TouchSensorUpdateHandler handler = new OnLegoNXTTouchSensorv2TouchSensorUpdateHandler(this, Environment.TaskQueue);
            SpawnIterator<touchsensor.TouchSensorUpdate>(message, handler.RunHandler);

            yield return Arbiter.Receive(false, handler.Complete, EmptyHandler<EmptyValue>);

            if (handler.StateChanged)
            {
                SendNotification<Replace>(_subMgr, _state);
            }
        }
        
        #endregion
    }
}
