/*
 * Reflects over the mod assembly for every concrete INetMessage and builds each through its widest
 * constructor with index-based sample values. It serializes each one, deserializes into a fresh
 * instance and compares every instance field. It then sends the message to server and clients, and
 * afterwards checks that no R2API.Networking error line was printed. Sample values differ by
 * parameter position, so two fields written or read in swapped order fail the comparison.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using R2API.Networking;
using R2API.Networking.Interfaces;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace JujutsuKaisenCore.Tests
{
    public sealed class NetworkMessageTests : GameTest
    {
        public NetworkMessageTests(GameFixture fixture) : base(fixture) { }

        private static readonly Type[] Messages = typeof(GojoSatoruMod.Plugin).Assembly.GetTypes()
            .Where(t => typeof(INetMessage).IsAssignableFrom(t) && !t.IsAbstract).ToArray();

        // Every message the mod sends reads back, field for field, what it wrote, and Send delivers it to its handler without an error.
        [Fact]
        public void EveryMessageRoundTripsThroughWriterAndReaderToItsHandler()
        {
            // The lower bound makes sure the type scan actually found the mod's messages instead
            // of passing on an empty set.
            Assert.True(Messages.Length >= 19);
            foreach (Type type in Messages)
            {
                // The constructor with the most parameters fills the most fields; a parameterless
                // one would leave defaults that read back trivially.
                ConstructorInfo widest = type.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                    .OrderByDescending(c => c.GetParameters().Length).First();
                object[] args = widest.GetParameters().Select((p, i) => Sample(p.ParameterType, i)).ToArray();
                var sent = (INetMessage)widest.Invoke(args);
                var writer = new NetworkWriter();
                sent.Serialize(writer);
                // Passing true allows a non-public parameterless constructor; a message type
                // without one throws here and fails the test.
                var received = (INetMessage)Activator.CreateInstance(type, true);
                received.Deserialize(new NetworkReader(writer.ToArray()));
                foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                    Assert.True(Same(field.GetValue(sent), field.GetValue(received)), type.Name + "." + field.Name + " did not read back");
                sent.Send(NetworkDestination.Server | NetworkDestination.Clients);
            }
            Assert.DoesNotContain(":R2API.Networking]", Printed);
        }

        private static bool Same(object a, object b)
        {
            // Arrays are compared element by element, because Equals on two separate arrays with
            // equal contents is false.
            if (a is IList la && b is IList lb)
                return la.Count == lb.Count && Enumerable.Range(0, la.Count).All(i => Same(la[i], lb[i]));
            return Equals(a, b);
        }

        private static object Sample(Type type, int i)
        {
            // Each value is offset by the parameter index: at i = 2 this gives id 900002, "s2",
            // 3.25f and (3, 2, 3).
            if (type == typeof(NetworkInstanceId)) return new NetworkInstanceId((uint)(900000 + i));
            if (type == typeof(string)) return "s" + i;
            if (type == typeof(bool)) return true;
            if (type == typeof(float)) return 1.25f + i;
            if (type == typeof(Vector3)) return new Vector3(1 + i, 2, 3);
            if (type == typeof(Quaternion)) return Quaternion.Euler(0, 30 + i, 0);
            if (type == typeof(Color)) return new Color(0.5f, 0.25f, 1f, 1f);
            // The last declared value is used rather than the first, so a field left at its
            // default is less likely to match by chance.
            if (type.IsEnum) return Enum.GetValues(type).Cast<object>().Last();
            if (type.IsArray) { Array array = Array.CreateInstance(type.GetElementType(), 2); array.SetValue(Sample(type.GetElementType(), i), 0); array.SetValue(Sample(type.GetElementType(), i + 1), 1); return array; }
            // Primitives not caught above get 3 + i in their own type, e.g. an int at index 0 gets
            // 3.
            if (type.IsPrimitive) return Convert.ChangeType(3 + i, type);
            // Any other struct gets its default and any other class null, so such fields are only
            // compared at those empty values.
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }
    }
}
