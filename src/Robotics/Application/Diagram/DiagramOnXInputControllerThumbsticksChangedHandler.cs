/*
 * Turns each thumbstick change into drive power for the wheels, but only while MotorEnabled is
 * set. The thumbstick values and a copy of the motor flag are posted into a two-port join. When
 * both ports hold an item, the join sets the left and right wheel power from the sticks' Y axes
 * and retires the joined messages. RunHandler then waits on the base's counter. With the motor
 * enabled, the counter reaches zero after the join fires. With it disabled, the counter stops at
 * the one stranded thumbstick message.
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
        private class OnXInputControllerThumbsticksChangedHandler : HandlerBase
        {
            /// <summary>
            /// Port 0 receives the state copy and port 1 the thumbsticks. JoinAlpha reads args in
            /// that order.
            /// </summary>
            private Port<object>[] _joinAlphaPorts;
            private Port<object>[] _joinBetaPorts;

            public OnXInputControllerThumbsticksChangedHandler(DiagramService service, DispatcherQueue queue)
                    : base(service, queue) 
            {
                // Setup join
                _joinAlphaPorts = new Port<object>[]
                    {
                        new Port<object>(),
new Port<object>(),
                    };
                _joinBetaPorts = new Port<object>[]
                    {
                        new Port<object>(),
new Port<object>(),
                    };

        
                // Register join with base (will check for incomplete joins on shutdown)
                RegisterJoin(_joinAlphaPorts);
                // The receive is persistent and fires when both ports hold an item, passing the
                // items in port order.
                Activate(Arbiter.MultiplePortReceive(true, _joinAlphaPorts, _joinAlphaHandler));
            }
            
            private void _joinAlphaHandler(object[] args)
            {
                Microsoft.Robotics.Services.Drive.Proxy.SetDrivePowerRequest driveRequest = new Microsoft.Robotics.Services.Drive.Proxy.SetDrivePowerRequest();
                JoinAlpha joined = new JoinAlpha(args);
                // Each wheel's power comes from the matching stick's Y axis.
                driveRequest.LeftWheelPower = joined.Thumbsticks.LeftY;
                driveRequest.RightWheelPower = joined.Thumbsticks.RightY;
               
                // The drive reply is not awaited. The Decrement after it retires both joined
                // messages.
                base.LegoNXTDrivev2Port.SetDrivePower(driveRequest);
      
                // decrement once for each joined message
                Decrement(args.Length);
            }

            #region Join storage
            // Join responses before handling them

            private class JoinAlpha
            {
            		public DiagramState State;
            		public Microsoft.Robotics.Services.Sample.XInputGamepad.Proxy.Thumbsticks Thumbsticks;
                public JoinAlpha()
                {}
                
                public JoinAlpha(object[] args)
                {
                    // Casts rely on the port order set up in the constructor.
                    this.State = (DiagramState)args[0];
                    this.Thumbsticks = (Microsoft.Robotics.Services.Sample.XInputGamepad.Proxy.Thumbsticks)args[1];
                }
            }

            /// <summary>
            /// JoinBeta
            /// </summary>
            private class JoinBeta
            {
            		public String LeftWheelPower;
            		public String RightWheelPower;
                public JoinBeta()
                {}
                
                public JoinBeta(object[] args)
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
            public IEnumerator<ITask> RunHandler(Microsoft.Robotics.Services.Sample.XInputGamepad.Proxy.ThumbsticksChanged message)
            {
                       // One unit is for this run and one for the thumbstick message posted next.
                       Increment();
               Increment();
                _joinAlphaPorts[1].Post(message.Body);
                // Handler for ThumbsticksChanged from
                // XInputGamepadService.XInputController
                // Process States  
                DiagramState state = new DiagramState();
                // The flag is snapshotted now, so a touch update that arrives afterwards does not
                // affect this event.
                state.MotorEnabled = this.State.MotorEnabled;
                if(state.MotorEnabled){
              	  // A third unit is for the state message, which completes the join.
              	  Increment();
                _joinAlphaPorts[0].Post(state);
                  }
                // Retires this run's own unit. Enabled: 3 becomes 2, and the join's two Decrements
                // bring it to 0. Disabled: 2 becomes 1, which equals the single stranded message,
                // so completion fires at once.
                Decrement();
                // The service returns this iterator directly, so waiting here is what keeps it
                // alive until the drive request has been sent or skipped.
                yield return WaitUntilComplete();
            }        
        }        
    }
}
