using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Ccr.Core;
using Microsoft.Dss.Core.DsspHttp;
using Microsoft.Dss.Hosting;
using Microsoft.Dss.ServiceModel.Dssp;
using xgamepad = Microsoft.Robotics.Services.Sample.XInputGamepad.Proxy;
using touchsensor = Microsoft.Robotics.Services.Sample.Lego.Nxt.TouchSensor.Proxy;
using drive = Microsoft.Robotics.Services.Drive.Proxy;

namespace Robotics.Application.Diagram.Example
{
    /// <summary>
    /// The example host: does the DSS host's part for DiagramService with the stand-in gamepad, touch sensor
    /// and drive, then runs the commands read from standard input, one a line, until the input ends
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Starts DiagramService with the partners under their partner names; false when the start failed
        /// </summary>
        public static bool Start(xgamepad.XInputGamepadDevice xInputController, touchsensor.TouchSensorDevice touchSensor,
            drive.DriveDevice legoNXTDrive, out DiagramOperations mainPort)
        {
            Dictionary<string, object> partners = new Dictionary<string, object>();
            partners["XInputController"] = xInputController.Port;
            partners["LegoNXTTouchSensorv2"] = touchSensor.Port;
            partners["LegoNXTDrivev2"] = legoNXTDrive.Port;
            // The host supplies the creation port to the lambda that builds the service, and
            // mainPort receives the service's operations port.
            return DssHost.Start(creationPort => new DiagramService(creationPort), partners, out mainPort);
        }

        public static int Main()
        {
            xgamepad.XInputGamepadDevice xInputController = new xgamepad.XInputGamepadDevice();
            touchsensor.TouchSensorDevice touchSensor = new touchsensor.TouchSensorDevice();
            DiagramOperations mainPort;
            // The drive prints each power it gets to Console.Out, so those lines appear among the
            // command output; a failed start exits with code 1.
            if (!Start(xInputController, touchSensor, new drive.DriveDevice(Console.Out), out mainPort))
            {
                return 1;
            }

            // Every answer receiver below runs on this one queue.
            DispatcherQueue queue = new DispatcherQueue();
            string line;
            // ReadLine returns null at the end of input, which ends the loop with exit code 0.
            while ((line = Console.ReadLine()) != null)
            {
                // Runs of spaces collapse, so "  get  " gives ["get"], and a blank line gives no
                // words, which maps to the ignored "" case.
                string[] words = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                switch (words.Length == 0 ? string.Empty : words[0])
                {
                    case "":
                        break;
                    case "buttons":
                        // Only an exact second word "A" counts as pressed, so "buttons" or
                        // "buttons a" reports it released.
                        xInputController.PressButtons(words.Length > 1 && words[1] == "A");
                        break;
                    case "sticks":
                        // The invariant culture makes "0.5" parse the same in every locale; a
                        // missing or malformed value throws, and nothing here catches it.
                        xInputController.MoveThumbsticks(double.Parse(words[1], CultureInfo.InvariantCulture),
                            double.Parse(words[2], CultureInfo.InvariantCulture));
                        break;
                    case "touch":
                        // Only "on" presses the sensor; any other word releases it.
                        touchSensor.Touch(words[1] == "on");
                        break;
                    case "get":
                        Get get = new Get();
                        // A one-shot receiver prints only the first answer.
                        Arbiter.Activate(queue, Arbiter.Receive<DiagramState>(false, get.ResponsePort, PrintState));
                        mainPort.Post(get);
                        break;
                    case "httpget":
                        HttpGet httpGet = new HttpGet();
                        Arbiter.Activate(queue, Arbiter.Receive<HttpResponseType>(false, httpGet.ResponsePort,
                            response => PrintState((DiagramState)response.State)));
                        mainPort.Post(httpGet);
                        break;
                    case "replace":
                        // bool.Parse accepts "true" or "false" in any letter case and throws on
                        // other text.
                        Replace replace = new Replace { Body = new DiagramState { MotorEnabled = bool.Parse(words[1]) } };
                        Arbiter.Activate(queue, Arbiter.Receive<DefaultReplaceResponseType>(false, replace.ResponsePort,
                            response => Console.WriteLine("replaced")));
                        mainPort.Post(replace);
                        break;
                    case "subscribe":
                        string subscriber = words[1];
                        Port<Replace> notifications = new Port<Replace>();
                        // A persistent receiver prints every notification, tagged with the name
                        // this command captured.
                        Arbiter.Activate(queue, Arbiter.Receive<Replace>(true, notifications,
                            notification => Console.WriteLine(subscriber + ": MotorEnabled=" + notification.Body.MotorEnabled)));
                        // Each subscribe command makes a new notification port, so subscribing
                        // twice prints each change twice.
                        mainPort.Post(new Subscribe { Body = new SubscribeRequestType { Subscriber = subscriber, NotificationPort = notifications } });
                        break;
                    case "action":
                        Action action = new Action();
                        Arbiter.Activate(queue, Arbiter.Receive<ActionResponse>(false, action.ResponsePort,
                            response => Console.WriteLine("ActionResponse")));
                        mainPort.Post(action);
                        break;
                    default:
                        // Unknown commands go to standard error, and reading continues.
                        Console.Error.WriteLine("unknown command: " + line);
                        break;
                }
            }
            return 0;
        }

        /// <summary>
        /// get and httpget both print through this method.
        /// </summary>
        private static void PrintState(DiagramState state)
        {
            Console.WriteLine("MotorEnabled=" + state.MotorEnabled);
        }
    }
}
