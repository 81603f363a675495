/*
 * Converts ContextDataMessage objects to and from XML strings with XmlSerializer. Both Serialize
 * overloads write through a StringWriter, and if serialization throws they log the error and
 * return null. The overload with extra types reuses serializers from a shared, locked dictionary
 * keyed by those types. Deserialize reads through an XmlReader that rejects DTDs and resolves no
 * external resources, and returns null on any error, so callers must test for null before casting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using System.Xml;
using ucplugin.logging;
using ucplugin.lync;

namespace ucplugin.util
{
    public class Serializer
    {
        // This XmlSerializer constructor builds a new serializer assembly on every call, so one
        // serializer is kept per set of extra types.
        private static Dictionary<string, XmlSerializer> serializers = new Dictionary<string, XmlSerializer>();

        /// <summary>
        /// The serializer is built for ContextDataMessage whatever obj is. An object it cannot
        /// write makes Serialize throw, and that is logged and returned as null.
        /// </summary>
        public static string Serialize(object obj)
        {
            string retVal = null;
            try
            {
                using (StringWriter sWriter = new StringWriter())
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(ContextDataMessage));

                    serializer.Serialize(sWriter, obj);
                    retVal = sWriter.ToString();
                }

            }
            catch (Exception ex)
            {
                Log.Write("[Serializer::Serialize] - " + ex.Message + " Inner:" + ex.InnerException + " StackTrace:" + ex.StackTrace, Log.LOGTYPE.Info);
            }
            return retVal;
        }

        /// <summary>
        /// The extra types are passed to the serializer as known derived types, so subclasses held
        /// in ContextDataMessage members can be written. The serializer is built once for each set
        /// of types.
        /// </summary>
        public static string Serialize(object obj, Type[] types)
        {
            string retVal = null;
            try
            {
                using (StringWriter sWriter = new StringWriter())
                {
                    XmlSerializer serializer;
                    // The key joins the assembly-qualified names in array order. Example: [A, B]
                    // and [B, A] produce different keys, so they get two separate serializers.
                    string key = types == null ? "" : string.Join(";", Array.ConvertAll(types, t => t.AssemblyQualifiedName));
                    // The lookup and the insertion run under one lock, so two threads with the
                    // same types cannot both miss the key and make Add throw on the duplicate.
                    lock (serializers)
                    {
                        if (!serializers.TryGetValue(key, out serializer))
                        {
                            serializer = new XmlSerializer(typeof(ContextDataMessage), types);
                            serializers.Add(key, serializer);
                        }
                    }

                    serializer.Serialize(sWriter, obj);
                    retVal = sWriter.ToString();
                }
            }
            catch (Exception ex)
            {
                Log.Write("[Serializer::Serialize Type[]] - " + ex.Message + " Inner:" + ex.InnerException + " StackTrace:" + ex.StackTrace, Log.LOGTYPE.Info);
            }
            return retVal;
        }

        /// <summary>
        /// A null message makes StringReader throw, and a DOCTYPE in the text makes the reader
        /// throw because DTD processing is prohibited. Both cases end in a logged null.
        /// </summary>
        public static object Deserialize(string message)
        {
            object retVal = null;
            try
            {
                using (StringReader sReader = new StringReader(message))
                {
                    XmlSerializer serializer = null;

                    serializer = new XmlSerializer(typeof(ContextDataMessage));
                    XmlReaderSettings settings = new XmlReaderSettings();
                    settings.DtdProcessing = DtdProcessing.Prohibit;
                    settings.XmlResolver = null;
                    using (XmlReader xmlR = XmlReader.Create(sReader, settings))
                    {
                        retVal = serializer.Deserialize(xmlR);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write("[Serializer::Deserialize] - " + ex.Message, Log.LOGTYPE.Info);
            }
            return retVal;
        }

        private static string getString(MemoryStream ms)
        {
            byte[] b = new byte[ms.Length + 1];

            ms.Seek(0, SeekOrigin.Begin);
            ms.Read(b, 0, (int)ms.Length + 1);

            return Encoding.UTF8.GetString(b);
        }
    }
}
