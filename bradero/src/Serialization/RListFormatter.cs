/*
 * Turns an object graph into one line of text: scalars are URI-escaped, lists become parenthesized
 * comma-separated items and other objects become parenthesized Name=value pairs of their public
 * readable properties, all built recursively through ToRList. Deserialization is not supported.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Collections;
using System.Collections.Generic;

namespace bradero.Serialization
{
    public class RListFormatter : IFormatter
    {
        public ISurrogateSelector SurrogateSelector { get; set; }
        public SerializationBinder Binder { get; set; }
        public StreamingContext Context { get; set; }
        public StreamWriter StreamWriter { get; set; }

        public object Deserialize(Stream serializationStream)
        {
            throw new NotImplementedException("Deserialization is not implemented.");
        }

        public void Serialize(Stream stream, object graph)
        {
            // Disposing the StreamWriter also closes the caller's stream.
            using (var streamWriter = new StreamWriter(stream))
            {
                streamWriter.WriteLine(ToRList(graph));
                streamWriter.Flush();
            }
        }

        public string ToRList(object obj)
        {
            if (obj is string)
            {
                return Uri.EscapeDataString(obj.ToString());
            }

            // Null, including an unset Nullable, becomes an empty value, so a missing field reads
            // "Name=".
            if (obj == null)
            {
                return String.Empty;
            }

            if (obj is Boolean)
            {
                return ToRList(((bool)obj) ? 1 : 0);
            }

            if (obj is Guid)
            {
                return ToRList(obj.ToString());
            }

            if (obj is DateTime)
            {
                // The ticks are reused with a zero offset, so the clock value is kept and labelled
                // +00:00 whatever its Kind; escaping then turns ':' into %3A and '+' into %2B.
                var dateTimeOffset = new DateTimeOffset(((DateTime)obj).Ticks, new TimeSpan());
                return ToRList(dateTimeOffset.ToString("yyyy-MM-ddTHH:mm:ss.fffffffzzz"));
            }

            if (obj is IList)
            {
                return ArrayToRList(obj);
            }

            if (obj.GetType().IsPrimitive)
            {
                return Uri.EscapeDataString(obj.ToString());
            }

            return ComplexToRList(obj);
        }

        public string ArrayToRList(object objArray)
        {
            // Each element goes back through ToRList, so two objects give "((Name=a),(Name=b))"
            // and an empty array gives "()".
            var mapped = ((IEnumerable)objArray).Cast<Object>().Select(n => ToRList(n)).ToArray();

            return "(" + string.Join(",", mapped) + ")"; 
        }

        public string ComplexToRList(object obj)
        {
            // Properties come in the order reflection returns them, which is not guaranteed to be
            // declaration order.
            var properties = obj.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
            var values = new List<string>();

            foreach (var prop in properties)
            {
                if (prop.CanRead && !Attribute.IsDefined(prop, typeof(NonSerializedAttribute)))
                {
                    values.Add(string.Format("{0}={1}", prop.Name, ToRList(prop.GetValue(obj))));
                }
            }

            return string.Format("({0})", string.Join(",", values));
        }
    }
}
