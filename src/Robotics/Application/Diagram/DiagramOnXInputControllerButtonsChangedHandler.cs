/*
 * Handles a gamepad button change: when button A is down, it marks the state as changed and sets
 * MotorEnabled, but never clears it. It then posts Complete, which the service's ButtonsChanged
 * handler waits on before it sends a Replace notification.
 */
using System.Collections.Generic;
using Microsoft.Ccr.Core;

using xgamepad = Microsoft.Robotics.Services.Sample.XInputGamepad.Proxy;

namespace Robotics.Application.Diagram
{
    partial class DiagramService
    {
        private class OnXInputControllerButtonsChangedHandler : HandlerBase
        {
            public OnXInputControllerButtonsChangedHandler(DiagramService service, DispatcherQueue queue)
                    : base(service, queue)
            {
            }

            /// <summary>
            /// Run Handler
            /// </summary>
            /// <param name="message"></param>
            /// <returns></returns>
            public IEnumerator<ITask> RunHandler(xgamepad.ButtonsChanged message)
            {
                // Handler for ButtonsChanged from
                // XInputGamepadService.XInputController
                if (message.Body.A)
                {
                    // StateChanged is set only here, so other buttons or a released A produce no
                    // notification.
                    this.StateChanged = true;
                    this.State.MotorEnabled = true;
                }
                // Complete is posted on every path; the waiting service handler would otherwise
                // never resume.
                Complete.Post(EmptyValue.SharedInstance);
                yield break;
            }
        }
    }
}
