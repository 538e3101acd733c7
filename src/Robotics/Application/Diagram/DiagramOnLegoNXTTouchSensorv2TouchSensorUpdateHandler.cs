/*
 * Handles a touch sensor update. When the sensor reports pressed, the handler clears MotorEnabled
 * in the service's shared state, flags the change and sends a drive power request. It always posts
 * Complete, which the service's exclusive wrapper waits on before it notifies subscribers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Ccr.Core;
using W3C.Soap;

using submgr = Microsoft.Dss.Services.SubscriptionManager;
using xgamepad = Microsoft.Robotics.Services.Sample.XInputGamepad.Proxy;
using touchsensor = Microsoft.Robotics.Services.Sample.Lego.Nxt.TouchSensor.Proxy;
using drive = Microsoft.Robotics.Services.Drive.Proxy;

namespace Robotics.Application.Diagram
{
    partial class DiagramService
    {
        private class OnLegoNXTTouchSensorv2TouchSensorUpdateHandler : HandlerBase
        {
            private Port<object>[] _joinAlphaPorts = new Port<object>[]
                    {
                        new Port<object>(),
new Port<object>(),
                    };
            public OnLegoNXTTouchSensorv2TouchSensorUpdateHandler(DiagramService service, DispatcherQueue queue) : base(service, queue) {
            }

            #region Join storage
            // Join responses before handling them

            private class JoinAlpha
            {
            		public String LeftWheelPower;
            		public String RightWheelPower;
                public JoinAlpha()
                {}
                
                public JoinAlpha(object[] args)
                {
                    this.LeftWheelPower = args[0].ToString();
            		this.RightWheelPower = args[1].ToString();
                }
            }

            #endregion
            /// <summary>
            /// Run Handler
            /// </summary>
            /// <param name="message"></param>
            /// <returns></returns>
            public IEnumerator<ITask> RunHandler(Microsoft.Robotics.Services.Sample.Lego.Nxt.TouchSensor.Proxy.TouchSensorUpdate message)
            {
                // Handler for TouchSensorUpdate from
                // NxtTouchSensor.LegoNXTTouchSensorv2
                
                // Process States  
                if(message.Body.TouchSensorOn) {
									// The wrapper sees this flag after Complete and sends a
									// Replace notification with the updated state.
									this.StateChanged = true;
                // Writes into the service's live state. The thumbstick handler copies this flag
                // and sends no drive commands while it is false.
                this.State.MotorEnabled = false;
                                 // No wheel power is assigned, so the request carries the request
                                 // type's default values.
                                 drive.SetDrivePowerRequest driveRequest = new drive.SetDrivePowerRequest();
               
                // The reply is not awaited.
                this.LegoNXTDrivev2Port.SetDrivePower(driveRequest);

                }
                // The wrapper waits on this port in the exclusive group, so it is posted on every
                // path. Without it, that group would never release.
                Complete.Post(EmptyValue.SharedInstance);
                yield break;
            }        
        }        
    }
}
