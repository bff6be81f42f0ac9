/*
 * Gives XElement sequences, single elements and namespace declarations the small value and
 * attribute operations that code working on query results needs. The sequence getters and setters
 * act only on the first element and ignore the rest. An empty sequence makes the getters return
 * null and the setters do nothing. CreateNamespaceAttribute tags each namespace declaration it
 * builds with its XNamespace as an annotation. RemoveNamespaceAttributes relies on that tag: it
 * strips only declarations that carry it and match one of the namespaces passed in. GetNamespace
 * and the closure class supply a lazily cached namespace and per-item callbacks over the same
 * removal logic.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Xml.Linq;

namespace ShrinkDBCL.My {
    /// <summary>
    /// Some internal helper functions supporting the embedded XML code
    /// </summary>
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never), System.Diagnostics.DebuggerNonUserCode()]
    internal sealed partial class InternalXmlHelper {
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        private InternalXmlHelper() {
        }

        /// <summary>
        /// The loop returns on its first pass, so this yields the first element's Value, or null
        /// when the sequence is empty.
        /// </summary>
        public static string get_Value(System.Collections.Generic.IEnumerable<System.Xml.Linq.XElement> source) {
            foreach (XElement e in source) {
                return e.Value;
            }
            return null;
        }

        /// <summary>
        /// Only the first element is changed, because of the break after it; an empty sequence
        /// leaves everything untouched.
        /// </summary>
        public static void set_Value(System.Collections.Generic.IEnumerable<System.Xml.Linq.XElement> source, string value) {
            foreach (XElement e in source) {
                e.Value = value;
                break;
            }
        }

        /// <summary>
        /// The explicit string conversion of XAttribute yields null when the first element lacks
        /// the attribute, so a missing attribute and an empty sequence both give null.
        /// </summary>
        public static string get_AttributeValue(System.Collections.Generic.IEnumerable<System.Xml.Linq.XElement> source, System.Xml.Linq.XName name) {
            foreach (XElement e in source) {
                return (string)e.Attribute(name);
            }
            return null;
        }

        /// <summary>
        /// SetAttributeValue on the first element adds or replaces the attribute, and a null value
        /// removes it.
        /// </summary>
        public static void set_AttributeValue(System.Collections.Generic.IEnumerable<System.Xml.Linq.XElement> source, System.Xml.Linq.XName name, string value) {
            foreach (XElement e in source) {
                e.SetAttributeValue(name, value);
                break;
            }
        }

        /// <summary>
        /// Single-element form with no null check, so a null source throws NullReferenceException.
        /// </summary>
        public static string get_AttributeValue(System.Xml.Linq.XElement source, System.Xml.Linq.XName name) {
            return (string)source.Attribute(name);
        }

        public static void set_AttributeValue(System.Xml.Linq.XElement source, System.Xml.Linq.XName name, string value) {
            source.SetAttributeValue(name, value);
        }

        /// <summary>
        /// Returning null for a null value lets callers pass the result straight into XElement
        /// content, where null items are ignored, so no attribute is emitted.
        /// </summary>
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public static XAttribute CreateAttribute(XName name, object value) {
            if (value == null)
                return null;
            return new XAttribute(name, value);
        }

        /// <summary>
        /// The attribute's value is the namespace URI. The attached XNamespace annotation is the
        /// marker RemoveNamespaceAttributes checks, so declarations built any other way are never
        /// removed by it.
        /// </summary>
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public static XAttribute CreateNamespaceAttribute(XName name, XNamespace ns) {
            XAttribute attribute = new XAttribute(name, ns.NamespaceName);
            attribute.AddAnnotation(ns);
            return attribute;
        }

        /// <summary>
        /// Returns obj unchanged when either argument is null. An XElement is handed to the element
        /// overload.
        /// </summary>
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public static object RemoveNamespaceAttributes(XNamespace[] ns, object obj) {
            if (ns != null && obj != null) {
                XElement elem = obj as XElement;
                if ((elem != null))
                    return RemoveNamespaceAttributes(ns, elem);

                System.Collections.IEnumerable enumerable = obj as System.Collections.IEnumerable;
                if ((enumerable != null))
                    return RemoveNamespaceAttributes(ns, enumerable);
            }

            return obj;
        }

        /// <summary>
        /// Only the element's own attributes are examined, not those of descendants. XNamespace
        /// instances are atomized, so the == test matches the same URI even across separate Get
        /// calls.
        /// </summary>
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public static XElement RemoveNamespaceAttributes(XNamespace[] ns, XElement e) {
            if (ns != null && e != null) {
                XAttribute attribute = e.FirstAttribute;
                while (attribute != null) {
                    // The next attribute is read before any Remove, because a removed attribute is
                    // detached and its sibling link can no longer be followed.
                    XAttribute nextAttribute = attribute.NextAttribute;
                    if (attribute.IsNamespaceDeclaration) {
                        XNamespace nsLook = attribute.Annotation<XNamespace>();
                        if (nsLook != null) {
                            for (int i = 0; i < ns.Length; i++) {
                                if (nsLook == ns[i]) {
                                    attribute.Remove();
                                    break;
                                }
                            }
                        }
                    }

                    attribute = nextAttribute;
                }
            }

            return e;
        }

        /// <summary>
        /// Fills the caller's cache field on first use and returns it afterwards; once xns is set,
        /// the ns string is ignored on later calls.
        /// </summary>
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public static XNamespace GetNamespace(ref XNamespace xns, string ns) {
            if (xns == null)
                xns = XNamespace.Get(ns);
            return xns;
        }

        /// <summary>
        /// Binds one namespace array to single-argument methods so removal can be applied item by
        /// item.
        /// </summary>
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never), System.Diagnostics.DebuggerNonUserCode()]
        private sealed class RemoveNamespaceAttributesClosure {
            private readonly XNamespace[] m_ns;

            [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
            internal RemoveNamespaceAttributesClosure(XNamespace[] ns) {
                m_ns = ns;
            }

            [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
            internal XElement ProcessXElement(XElement elem) {
                return InternalXmlHelper.RemoveNamespaceAttributes(m_ns, elem);
            }

            /// <summary>
            /// Items that are not XElement come back unchanged. This includes enumerables, which
            /// this method does not descend into.
            /// </summary>
            [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
            internal object ProcessObject(object obj) {
                XElement elem = obj as XElement;
                if (elem != null)
                    return InternalXmlHelper.RemoveNamespaceAttributes(m_ns, elem);
                return obj;
            }
        }
    }
}
