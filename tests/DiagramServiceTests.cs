/*
 * Starts the diagram service through Program.Start with a fake gamepad, a fake touch sensor and a
 * drive that writes to a StringWriter. Each test then posts operations to the returned main port
 * and asserts on the replies, the notifications and the drive output. Start must run before any
 * helper that posts, since it fills _mainPort. Subscribe records each Replace notification's
 * MotorEnabled flag in order, State posts a Get and reads the reply through Answer, and Drive
 * builds the exact text the drive should have written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Ccr.Core;
using Microsoft.Dss.Core.DsspHttp;
using Microsoft.Dss.ServiceModel.Dssp;
using Microsoft.Robotics.Services.Drive.Proxy;
using Microsoft.Robotics.Services.Sample.Lego.Nxt.TouchSensor.Proxy;
using Microsoft.Robotics.Services.Sample.XInputGamepad.Proxy;
using Robotics.Application.Diagram.Example;
using W3C.Soap;
using Xunit;

namespace Robotics.Application.Diagram.Tests
{
    /// <summary>
    /// DiagramService started as the example starts it, driven through its ports and its partners
    /// </summary>
    public class DiagramServiceTests
    {
        private readonly XInputGamepadDevice _xInputController = new XInputGamepadDevice();
        private readonly TouchSensorDevice _touchSensor = new TouchSensorDevice();
        /// <summary>
        /// Collects every drive command the service issues, one "drive: ..." line each, so tests
        /// compare its whole text with Drive(...).
        /// </summary>
        private readonly StringWriter _drive = new StringWriter();
        /// <summary>
        /// MotorEnabled of each notification in arrival order; the first entry is the state current
        /// when the subscription is made, as SubscriberGetsTheCurrentStateThenEachChange shows.
        /// </summary>
        private readonly List<bool> _notified = new List<bool>();
        /// <summary>
        /// Filled by Start through its out parameter; every later post goes here.
        /// </summary>
        private DiagramOperations _mainPort;

        private bool Start()
        {
            return Program.Start(_xInputController, _touchSensor, new DriveDevice(_drive), out _mainPort);
        }

        private void Subscribe()
        {
            Port<Replace> notifications = new Port<Replace>();
            // The receiver is persistent (true), so it records every notification, not only the
            // first.
            Arbiter.Activate(new DispatcherQueue(), Arbiter.Receive<Replace>(true, notifications,
                notification => _notified.Add(notification.Body.MotorEnabled)));
            _mainPort.Post(new Subscribe { Body = new SubscribeRequestType { Subscriber = "test", NotificationPort = notifications } });
        }

        private static T Answer<T>(Port<T> port)
        {
            T answer = default(T);
            // One-shot receiver (false) that copies the single item into answer. The value is read
            // as soon as Activate returns, so the result is the posted item only if delivery has
            // already happened; otherwise it stays default(T), null for reference types, which
            // RefusedSubscriptionIsLoggedAndFailsTheStart relies on.
            Arbiter.Activate(new DispatcherQueue(), Arbiter.Receive<T>(false, port, item => answer = item));
            return answer;
        }

        private DiagramState State()
        {
            Get get = new Get();
            _mainPort.Post(get);
            return Answer<DiagramState>(get.ResponsePort);
        }

        private static string Drive(params string[] lines)
        {
            // Example: Drive("left=1 right=1", "left=0 right=0") gives two lines, "drive: left=1
            // right=1" and "drive: left=0 right=0", each ending in a newline, in the order given.
            return string.Concat(Array.ConvertAll(lines, line => "drive: " + line + Environment.NewLine));
        }

        [Fact]
        public void StartSubscribesToPartnersThenServes()
        {
            Assert.True(Start());
            // Motors start disabled.
            Assert.False(State().MotorEnabled);
        }

        [Theory]
        [InlineData(true, "Failed to subscribe to program.XInputGamepadService.XInputController")]
        [InlineData(false, "Failed to subscribe to program.NxtTouchSensor.LegoNXTTouchSensorv2")]
        public void RefusedSubscriptionIsLoggedAndFailsTheStart(bool gamepadRefuses, string logged)
        {
            // Only one partner refuses in each case, so the logged message names that partner.
            if (gamepadRefuses)
            {
                _xInputController.Refusal = new Fault();
            }
            else
            {
                _touchSensor.Refusal = new Fault();
            }
            StringWriter error = new StringWriter();
            TextWriter standardError = Console.Error;
            // Console.Error is swapped for a writer to capture the failure log; the finally block
            // restores it even if the assertion throws, so later tests write to the real stream.
            Console.SetError(error);
            try
            {
                Assert.False(Start());
            }
            finally
            {
                Console.SetError(standardError);
            }
            Assert.Contains(logged, error.ToString());
            // After a failed start the Get gets no reply, so Answer leaves null.
            Assert.Null(State());
        }

        [Fact]
        public void ButtonAEnablesMotorsAndTellsSubscribers()
        {
            Start();
            Subscribe();
            _xInputController.PressButtons(true);
            Assert.True(State().MotorEnabled);
            Assert.Equal(new[] { false, true }, _notified);
        }

        [Fact]
        public void ButtonsWithoutAAndReleasedTouchSensorChangeNothing()
        {
            Start();
            Subscribe();
            // Buttons without A leave motors disabled, and a released touch sensor does not
            // disable them; neither adds a notification nor drives.
            _xInputController.PressButtons(false);
            Assert.False(State().MotorEnabled);
            _xInputController.PressButtons(true);
            _touchSensor.Touch(false);
            Assert.True(State().MotorEnabled);
            Assert.Equal(new[] { false, true }, _notified);
            Assert.Equal(string.Empty, _drive.ToString());
        }

        [Fact]
        public void ThumbsticksDriveWithTheStickValuesWhileMotorsEnabled()
        {
            Start();
            _xInputController.PressButtons(true);
            _xInputController.MoveThumbsticks(0.5, -0.25);
            Assert.Equal(Drive("left=0.5 right=-0.25"), _drive.ToString());
        }

        [Fact]
        public void ThumbsticksHandlerEndsWhetherOrNotItDrives()
        {
            Start();
            _xInputController.MoveThumbsticks(0.5, 0.5);
            // With motors disabled the stick movement writes nothing.
            Assert.Equal(string.Empty, _drive.ToString());
            // the exclusive handlers that follow run only once the thumbsticks handlers have ended
            _xInputController.PressButtons(true);
            _xInputController.MoveThumbsticks(1, 1);
            _touchSensor.Touch(true);
            // The first line comes from the sticks at 1, 1 and the second from the touch sensor
            // stopping the drive.
            Assert.Equal(Drive("left=1 right=1", "left=0 right=0"), _drive.ToString());
        }

        [Fact]
        public void TouchSensorDisablesMotorsStopsDriveAndTellsSubscribers()
        {
            Start();
            _xInputController.PressButtons(true);
            // Subscribing after enabling makes the first notification true, so the list ends true,
            // false.
            Subscribe();
            _touchSensor.Touch(true);
            Assert.False(State().MotorEnabled);
            Assert.Equal(Drive("left=0 right=0"), _drive.ToString());
            Assert.Equal(new[] { true, false }, _notified);
        }

        [Fact]
        public void GetAndHttpGetAnswerWithTheState()
        {
            Start();
            _xInputController.PressButtons(true);
            Assert.True(State().MotorEnabled);
            HttpGet httpGet = new HttpGet();
            _mainPort.Post(httpGet);
            Assert.True(((DiagramState)Answer<HttpResponseType>(httpGet.ResponsePort).State).MotorEnabled);
        }

        [Fact]
        public void ReplaceSetsTheStateAndTellsSubscribers()
        {
            Start();
            Subscribe();
            Replace replace = new Replace { Body = new DiagramState { MotorEnabled = true } };
            _mainPort.Post(replace);
            // Replace replies with the shared singleton response rather than a new object.
            Assert.Same(DefaultReplaceResponseType.Instance, Answer<DefaultReplaceResponseType>(replace.ResponsePort));
            Assert.True(State().MotorEnabled);
            Assert.Equal(new[] { false, true }, _notified);
        }

        [Fact]
        public void SubscriberGetsTheCurrentStateThenEachChange()
        {
            Start();
            _xInputController.PressButtons(true);
            Subscribe();
            Assert.Equal(new[] { true }, _notified);
            _touchSensor.Touch(true);
            Assert.Equal(new[] { true, false }, _notified);
        }

        [Fact]
        public void ActionAnswersWithAnActionResponse()
        {
            Start();
            Action action = new Action();
            _mainPort.Post(action);
            // Only checks that some ActionResponse came back, not its contents.
            Assert.NotNull(Answer<ActionResponse>(action.ResponsePort));
        }
    }
}
