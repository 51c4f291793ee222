/*
 * Pins down the delivery rules of EventManager. Unsubscribing takes effect only from the next
 * frame, and typed subscribers see only payloads of their type or null. Plain, argument and
 * coroutine subscribers are called in a fixed order, once per target. All subscriptions of one
 * target object can be removed at once. Each test resolves the manager from a fresh TestProgram
 * and advances time with program.Frames.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace SytaRen.Test.Tests.App
{
    public class EventBusTests
    {
        [Fact]
        public void UnsubscribedCallbackStillHearsTheCurrentFrameButNotTheNext()
        {
            using var program = new TestProgram();
            var events = program.Resolve<EventManager>();
            int calls = 0;
            EventManager.OnEventCallback callback = () => calls++;
            events.SubscribeTo(EventManager.Event.OnLogout, callback);

            // The trigger in the same frame as UnSubscribeTo still reaches the callback, so it
            // runs once.
            events.UnSubscribeTo(EventManager.Event.OnLogout, callback);
            events.TriggerEvent(EventManager.Event.OnLogout);
            // After one frame the removal has taken effect. The second trigger reaches no one and
            // calls stays at 1.
            program.Frames(1);
            events.TriggerEvent(EventManager.Event.OnLogout);

            Assert.Equal(1, calls);
            Assert.False(events.HasSubscribers(EventManager.Event.OnLogout));
        }

        [Fact]
        public void TypedSubscriberGetsItsTypeOrNullAndLeavesWithUnSubscribeToT()
        {
            using var program = new TestProgram();
            var events = program.Resolve<EventManager>();
            var received = new List<string>();
            // This handler takes a string payload. Triggers whose payload is another type are
            // skipped, and null is passed through, where the lambda records it as the text null.
            Action<MonoBehaviour, string> handler = (source, text) => received.Add(text ?? "null");
            events.SubscribeTo(EventManager.Event.OnDataSaved, handler);

            events.TriggerEvent(EventManager.Event.OnDataSaved, null, "saved");
            // 42 is not a string, so this trigger does not reach the handler. That is why received
            // holds two entries for three triggers.
            events.TriggerEvent(EventManager.Event.OnDataSaved, null, 42);
            events.TriggerEvent(EventManager.Event.OnDataSaved, null, null);
            // UnSubscribeTo with the same Action removes the typed subscription. After a frame the
            // late trigger is not delivered and no subscribers remain.
            events.UnSubscribeTo(EventManager.Event.OnDataSaved, handler);
            program.Frames(1);
            events.TriggerEvent(EventManager.Event.OnDataSaved, null, "late");

            Assert.Equal(new[] { "saved", "null" }, received);
            Assert.False(events.HasSubscribers(EventManager.Event.OnDataSaved));
        }

        [Fact]
        public void PlainThenArgumentThenCoroutineSubscribersAreCalledOncePerTarget()
        {
            using var program = new TestProgram();
            var events = program.Resolve<EventManager>();
            var order = new List<string>();
            EventManager.OnEventCallbackAsync routine = () => Record(order, "async");
            EventManager.OnEventCallbackWithMonoBehaviour withArgument = (source, data) => order.Add("argument " + data);
            EventManager.OnEventCallback plain = () => order.Add("plain");
            // The subscribers are added in the reverse of their call order. The result therefore
            // shows that the order is fixed by kind, not by subscription order.
            events.SubscribeToAsync(EventManager.Event.OnBack, routine);
            events.SubscribeTo(EventManager.Event.OnBack, withArgument);
            events.SubscribeTo(EventManager.Event.OnBack, plain);
            // The same plain callback is subscribed twice but is called once, so the list holds a
            // single plain.
            events.SubscribeTo(EventManager.Event.OnBack, plain);

            events.TriggerEvent(EventManager.Event.OnBack, null, 1);

            Assert.Equal(new[] { "plain", "argument 1", "async" }, order);
        }

        /// <summary>
        /// Adds its text before its first yield. So the text is in the list as soon as the
        /// coroutine is started, without any frames passing.
        /// </summary>
        private static IEnumerator Record(List<string> order, string text)
        {
            order.Add(text);
            yield break;
        }

        [Fact]
        public void UnSubscribeToAllRemovesAnObjectsSubscriptionsAtOnce()
        {
            using var program = new TestProgram();
            var events = program.Resolve<EventManager>();
            int calls = 0;
            EventManager.OnEventCallback callback = () => calls++;
            events.SubscribeTo(EventManager.Event.OnLogin, callback);
            // Both lambdas capture the local calls, so C# places them on the same closure object.
            // That object is what callback.Target returns.
            events.SubscribeTo(EventManager.Event.OnLogout, (source, data) => calls++);

            // Passing that object removes both subscriptions, on two different events, at once.
            // Unlike UnSubscribeTo, the removal already holds for triggers in the same frame, and
            // calls stays 0.
            events.UnSubscribeToAll(callback.Target);
            events.TriggerEvent(EventManager.Event.OnLogin);
            events.TriggerEvent(EventManager.Event.OnLogout);

            Assert.Equal(0, calls);
        }
    }
}
