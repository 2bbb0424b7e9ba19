// Replacement of Microsoft's IIS administration library (Microsoft.Web.Administration), written for
// IIS7Tool: each element wraps an element of applicationHost.config's XML.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public class ConfigurationElement
    {
        internal readonly XElement Element;

        internal ConfigurationElement(XElement element)
        {
            Element = element;
        }

        public object this[string attributeName]
        {
            get { return (string)Element.Attribute(attributeName); }
            // A bool is written as "true" or "false" and an enum by its name, as IIS reads them.
            set { Element.SetAttributeValue(attributeName, value); }
        }

        public ConfigurationElementCollection GetCollection(string collectionName)
        {
            return new ConfigurationElementCollection(Child(Element, collectionName));
        }

        // The first child element of that name, added when there is none.
        internal static XElement Child(XElement parent, string name)
        {
            XElement child = parent.Element(name);

            if (child == null)
            {
                child = new XElement(name);
                parent.Add(child);
            }

            return child;
        }
    }

    public class ConfigurationSection : ConfigurationElement
    {
        internal ConfigurationSection(XElement element) : base(element)
        {
        }
    }

    public class ConfigurationElementCollection : ConfigurationElement
    {
        internal ConfigurationElementCollection(XElement element) : base(element)
        {
        }

        public ConfigurationElement CreateElement(string elementTagName)
        {
            return new ConfigurationElement(new XElement(elementTagName));
        }

        // Inserts the element before the child now at that index, or last when there is none.
        public void AddAt(int index, ConfigurationElement element)
        {
            XElement next = Element.Elements().ElementAtOrDefault(index);

            if (next == null)
                Element.Add(element.Element);
            else
                next.AddBeforeSelf(element.Element);
        }
    }

    /// <summary>
    /// The child elements of one tag under a parent element, found by their key attribute without
    /// regard to case.
    /// </summary>
    public class ConfigurationElementCollectionBase<T> : IEnumerable<T> where T : ConfigurationElement
    {
        readonly XElement _parent;
        readonly string _tagName;
        readonly string _keyName;
        readonly Func<XElement, T> _wrap;

        internal ConfigurationElementCollectionBase(XElement parent, string tagName, string keyName, Func<XElement, T> wrap)
        {
            _parent = parent;
            _tagName = tagName;
            _keyName = keyName;
            _wrap = wrap;
        }

        public int Count
        {
            get { return _parent.Elements(_tagName).Count(); }
        }

        // null when no element has that key
        public T this[string key]
        {
            get { return this.FirstOrDefault(item => string.Equals((string)item[_keyName], key, StringComparison.OrdinalIgnoreCase)); }
        }

        public void Remove(T element)
        {
            element.Element.Remove();
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _parent.Elements(_tagName).Select(_wrap).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        // Places the new element after the last one of its tag; a key that is already there throws.
        internal T Add(XElement element)
        {
            string key = (string)element.Attribute(_keyName);

            if (this[key] != null)
                throw new InvalidOperationException(string.Format("The {0} '{1}' already exists.", _tagName, key));

            XElement last = _parent.Elements(_tagName).LastOrDefault();

            if (last == null)
                _parent.AddFirst(element);
            else
                last.AddAfterSelf(element);

            return _wrap(element);
        }
    }
}
