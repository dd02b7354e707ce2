/*
 * Maps each event base type to the concrete event class in this assembly that derives from it, so
 * callers can request an event by its base type and get an instance bound to a notifier. The table
 * is built once by reflection in the static constructor and only read afterwards.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using DriverWrapperContracts;
using Print3d.Drivers;

namespace DriverClrWrapper
{
    internal static class EventFactory
    {
        //--------------------------------------------------------------------------------

        private static readonly Dictionary<Type, Type> _types;

        //--------------------------------------------------------------------------------

        static EventFactory()
        {
            _types = new Dictionary<Type, Type>();
            foreach (Type type in typeof (EventFactory).Assembly.GetTypes())
            {
                if (!type.IsAbstract && typeof (Print3d.Drivers.Event).IsAssignableFrom(type))
                {
                    Type generationType = type.BaseType;
                    // Climbs to the ancestor whose direct base is Print3d.Drivers.Event. For
                    // example, for A : B where B : Event, the key is B. A second concrete class
                    // under the same key makes Add throw, and the type initializer fails.
                    for (; generationType.BaseType != typeof (Print3d.Drivers.Event); generationType = generationType.BaseType)
                    {
                    }
                    _types.Add(generationType, type);
                }
            }
        }

        //--------------------------------------------------------------------------------

        public static Print3d.Drivers.Event CreateEvent(Type eventType, INotifyEvent notifier)
        {
            Type driverEventType;
            if (!_types.TryGetValue(eventType, out driverEventType))
            {
                throw new ArgumentException(eventType.Name + " is not a valid event type.");
            }
            // The concrete class needs a public constructor that takes the notifier as its only
            // argument.
            return (Print3d.Drivers.Event)Activator.CreateInstance(driverEventType, notifier);
        }

        //--------------------------------------------------------------------------------
    }
}
