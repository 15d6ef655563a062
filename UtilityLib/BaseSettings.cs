/*
 * Abstract base for settings objects that save and load themselves as XML, can be cloned, and
 * raise property-change notifications. Subclasses implement ReadXml, WriteXml and Clone, and build
 * them from the protected helpers: GetValue and SetValue handle one value through XmlSerializer,
 * while SetList and GetList write and read a list as one named element with a Count attribute
 * followed by its items. GetList expects exactly the layout SetList produces, so a list must be
 * read back with the same element name it was written with. CurrentVersion is set only by the
 * versioned constructor.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace UtilityLib
{
    [Serializable]
    public abstract class BaseSettings : INotifyPropertyChanged, IXmlSerializable, ICloneable
    {
        #region Attributes

        /// <summary>
        /// The field target puts NonSerialized on the event's delegate backing field, so handlers
        /// are left out when the class is serialized as [Serializable].
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        protected Version CurrentVersion { get; set; }

        protected Version FileVersion { get; set; }

        #endregion Attributes

        #region Constructors

        public BaseSettings()
        {
        }

        public BaseSettings(Version version)
        {
            CurrentVersion = version;
        }

        #endregion Constructors

        #region Methods

        #region Internal Overrides

        public abstract void ReadXml(XmlReader reader);

        /// <summary>
        /// No schema is provided; the XML layout is defined only by the subclass ReadXml and
        /// WriteXml.
        /// </summary>
        public virtual XmlSchema GetSchema()
        {
            return null;
        }

        public abstract void WriteXml(XmlWriter writer);

        public abstract object Clone();

        #endregion Internal Overrides

        #region External

        #region Internal to INotifyProperyChanged

        protected void OnPropertyChanged(string propertyName)
        {
            // The event field is null when no handler is attached, so raising is skipped.
            if (PropertyChanged != null)
            {
                PropertyChanged.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion Internal to INotifyProperyChanged

        #region Small Helper functions

        /// <summary>
        /// A new XmlSerializer is built on each call; the reader must sit on the element that
        /// XmlSerializer expects as the root for type X.
        /// </summary>
        protected X GetValue<X>(XmlReader reader)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(X));
            return (X)serializer.Deserialize(reader);
        }

        protected void SetValue<X>(XmlWriter writer, X value)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(X));
            serializer.Serialize(writer, value);
        }

        protected List<X> GetList<X>(XmlReader reader, string name)
        {
            // Count must be read before ReadStartElement, because that call moves the reader past
            // this element's attributes. An empty list is written as an empty element, which has
            // no end element to read.
            bool isEmpty = reader.IsEmptyElement;
            reader.MoveToAttribute("Count");
            // A missing or non-numeric Count attribute makes int.Parse throw.
            int count = int.Parse(reader.Value);

            reader.ReadStartElement(name);
            List<X> list = new List<X>();
            XmlSerializer serializer = new XmlSerializer(typeof(X));
            for (int i = 0; i < count; i++)
            {
                list.Add((X)serializer.Deserialize(reader));
            }

            // Example: <Items Count="2"> holding two items is entered, read twice, then its end
            // element is consumed.
            if (!isEmpty)
                reader.ReadEndElement();

            return list;
        }

        /// <summary>
        /// Count is written before the items so GetList knows how many to read; with zero items the
        /// writer closes the element as empty, which GetList detects through IsEmptyElement.
        /// </summary>
        protected void SetList<X>(XmlWriter writer, string name, IReadOnlyList<X> list)
        {
            writer.WriteStartElement(name);
            writer.WriteAttributeString("Count", list.Count.ToString());

            XmlSerializer serializer = new XmlSerializer(typeof(X));
            foreach (X x in list)
            {
                serializer.Serialize(writer, x);
            }

            writer.WriteEndElement();
        }

        #endregion Small Helper functions

        #endregion External

        #endregion Methods
    }
}
