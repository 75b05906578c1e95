/*
 * Exposes a session's driver attributes as a read-only list that can be searched by position, by
 * name and by standard attribute key. The constructor asks the driver for the public attribute
 * keys and passes each one to AddAttribute, which reads the attribute's type and wraps it in a
 * typed attribute object; types with no wrapper are skipped. Two dictionaries map each key and
 * each name to the item's position, so lookups do not scan the list. Camera attributes follow a
 * separate path: they are read and written by name straight through the driver and have no entries
 * here. AddPrivateAttribute can append one more attribute later.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using NationalInstruments;
using NationalInstruments.Restricted;
using NationalInstruments.Vision;
using NationalInstruments.Vision.Acquisition.Imaq.Internal;

namespace NationalInstruments.Vision.Acquisition.Imaq
{
    /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqAttributeCollection"]/Class/*'/>
    public sealed class ImaqAttributeCollection : ReadOnlyCollection<ImaqAttribute>
    {
        #region Fields

        /// <summary>
        /// Session whose handle is used for every driver call. The camera attribute methods and
        /// AddPrivateAttribute validate it first.
        /// </summary>
        private ImaqSession _session = null;

        /// <summary>
        /// Maps a driver attribute key to its position in Items.
        /// </summary>
        private Dictionary<int, int> _attributeKeyLookupTable = null;

        /// <summary>
        /// Maps an attribute name, as read from the driver, to its position in Items. The
        /// dictionary's default comparer makes name lookups ordinal and case-sensitive.
        /// </summary>
        private Dictionary<string, int> _attributeNameLookupTable = null;

        #endregion

        // Methods
        #region Constructors

        internal ImaqAttributeCollection(ImaqSession session)
            : base(new List<ImaqAttribute>())
        {
            _session = session;

            _attributeKeyLookupTable = new Dictionary<int, int>();
            _attributeNameLookupTable = new Dictionary<string, int>();

            // Add the public attributes
            int[] attributeKeys = ImaqAttributeManager.GetPublicAttributeKeys(session.Handle);
            // Items follow the order of the keys returned by the driver, and that order fixes each
            // attribute's index.
            for (int i = 0; i < attributeKeys.Length; ++i)
            {
                AddAttribute(attributeKeys[i]);
            }
        }

        // Adds a key to the collection
        private void AddAttribute(int key)
        {
            // Stays null for types that have no wrapper, so nothing is added for them.
            ImaqAttribute attribute = null;

            ImaqAttrType type = ImaqAttributeManager.GetAttributeType(_session.Handle, key);
            switch (type)
            {
                // Booleans share the 32-bit wrapper with unsigned 32-bit values, so their Value is
                // read and written as an Int32.
                case ImaqAttrType.UInt32:
                case ImaqAttrType.Boolean:
                    attribute = new ImaqInt32Attribute(_session, key, type);
                    break;
                case ImaqAttrType.UInt64:
                    attribute = new ImaqUInt64Attribute(_session, key, type);
                    break;
                case ImaqAttrType.Double:
                    attribute = new ImaqDoubleAttribute(_session, key, type);
                    break;
                case ImaqAttrType.String:
                    attribute = new ImaqStringAttribute(_session, key, type);
                    break;
                // Both vector kinds are exposed through the unsigned 32-bit array wrapper.
                case ImaqAttrType.MaxLinesVector:
                case ImaqAttrType.PGWaveformVector:
                    attribute = new ImaqUInt32ArrayAttribute(_session, key, type);
                    break;
                // Rect, Unknown and any other type are left out of the collection and get no
                // lookup entries.
                case ImaqAttrType.Rect:
                case ImaqAttrType.Unknown:
                default:
                    break;
            }

            if (attribute != null)
            {
                // The new item goes last, so its position is the current Count, and both tables
                // record that position. Dictionary.Add throws ArgumentException if the name or the
                // key is already present; the name is added first, because a repeated key also
                // repeats its name, so a duplicate leaves the tables and the items unchanged.
                int index = this.Items.Count;
                // The name is read from the driver through ImaqAttribute.Name.
                _attributeNameLookupTable.Add(attribute.Name, index);
                _attributeKeyLookupTable.Add(key, index);
                this.Items.Add(attribute);
            }
        }
        #endregion

        #region Public

        /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqAttributeCollection.this[Int32]"]/Property/*'/>
        public ImaqAttribute this[Int32 index]
        {
            get
            {
                // These range checks give library-specific exceptions instead of the list's own
                // out-of-range error.
                if (index < 0)
                    throw ExceptionBuilder.ArgumentLessThanZero("index");
                if (index >= this.Count)
                    throw ExceptionBuilder.ArgumentGreaterThanCount("index");
                return this.Items[index];
            }
        }

        /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqAttributeCollection.this[String]"]/Property/*'/>
        public ImaqAttribute this[String name]
        {
            get
            {
                // Validate name
                PreConditions.CheckNotNullAndNotEmpty(name, "name");

                // An unknown name returns null instead of throwing, unlike the integer indexer.
                if (_attributeNameLookupTable.ContainsKey(name))
                {
                    int index = _attributeNameLookupTable[name];
                    return this.Items[index];
                }
                return null;
            }
        }

        /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqAttributeCollection.this[ImaqStandardAttribute]"]/Property/*'/>
        public ImaqAttribute this[ImaqStandardAttribute attribute]
        {
            get
            {
                // Validate attribute
                PreConditions.CheckEnum(attribute);

                // The enum value is the driver key, so a standard attribute is found through the
                // key table. The result is null if the session did not list that key or its type
                // was skipped.
                Int32 key = (Int32)attribute;

                if (_attributeKeyLookupTable.ContainsKey(key))
                {
                    int index = _attributeKeyLookupTable[key];
                    return this.Items[index];
                }
                return null;
            }
        }

        /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqAttributeCollection.Contains_Name"]/Method/*'/>
        public bool Contains(String name)
        {
            // Validate name
            PreConditions.CheckNotNullAndNotEmpty(name, "name");

            return _attributeNameLookupTable.ContainsKey(name);
        }

        /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqAttributeCollection.Contains_Attribute"]/Method/*'/>
        public bool Contains(ImaqStandardAttribute attribute)
        {
            // Validate attribute
            PreConditions.CheckEnum(attribute);

            Int32 key = (Int32)attribute;

            return _attributeKeyLookupTable.ContainsKey(key);
        }

        /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqAttributeCollection.IndexOf_Name"]/Method/*'/>
        public int IndexOf(String name)
        {
            // Validate name
            PreConditions.CheckNotNullAndNotEmpty(name, "name");

            // Returns -1 when the name is absent, after null and empty names have already been
            // rejected.
            if (_attributeNameLookupTable.ContainsKey(name))
                return _attributeNameLookupTable[name];
            return -1;
        }

        /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqAttributeCollection.IndexOf_Attribute"]/Method/*'/>
        public int IndexOf(ImaqStandardAttribute attribute)
        {
            // Validate attribute
            PreConditions.CheckEnum(attribute);

            Int32 key = (Int32)attribute;

            // Returns -1 when the session has no wrapped attribute with this key.
            if (_attributeKeyLookupTable.ContainsKey(key))
                return _attributeKeyLookupTable[key];
            return -1;
        }

        /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqAttributeCollection.GetCameraAttribute_Double"]/Method/*'/>
        public void GetCameraAttribute(String attributeName, out Double value)
        {
            // Camera attributes are passed to the driver by name and are not looked up in this
            // collection, so the name need not appear in Items.
            _session.ValidateSessionHandle();

            // Validate attributeName
            PreConditions.CheckNotNullAndNotEmpty(attributeName, "attributeName");

            ImaqAttributeManager.GetCameraAttribute(_session.Handle, attributeName, out value);
        }

        /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqAttributeCollection.GetCameraAttribute_String"]/Method/*'/>
        public void GetCameraAttribute(String attributeName, out String value)
        {
            _session.ValidateSessionHandle();

            // Validate attributeName
            PreConditions.CheckNotNullAndNotEmpty(attributeName, "attributeName");

            ImaqAttributeManager.GetCameraAttribute(_session.Handle, attributeName, out value);
        }

        /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqAttributeCollection.SetCameraAttribute_Double"]/Method/*'/>
        public void SetCameraAttribute(String attributeName,
            Double value)
        {
            _session.ValidateSessionHandle();

            // Validate attributeName
            PreConditions.CheckNotNullAndNotEmpty(attributeName, "attributeName");

            ImaqAttributeManager.SetCameraAttribute(_session.Handle, attributeName, value);
        }

        /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqAttributeCollection.SetCameraAttribute_String"]/Method/*'/>
        public void SetCameraAttribute(String attributeName,
            String value)
        {
            _session.ValidateSessionHandle();

            // Validate attributeName
            PreConditions.CheckNotNullAndNotEmpty(attributeName, "attributeName");

            // Validate value
            PreConditions.CheckArgumentNull(value, "value");

            ImaqAttributeManager.SetCameraAttribute(_session.Handle, attributeName, value);
        }

        /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqAttributeCollection.ToString"]/Method/*'/>
        public override string ToString()
        {
            return String.Format(CultureInfo.InvariantCulture, "{0}: Count={1}",
                this.GetType().Name,
                this.Count);
        }

        #endregion

        #region Internal

        /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqAttributeCollection.AddPrivateAttribute"]/Method/*'/>
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public void AddPrivateAttribute(Int32 key)
        {
            // A key is accepted only if the driver currently lists it among the private keys. It
            // is then typed, wrapped and appended exactly like a public attribute, so a skipped
            // type adds nothing and a duplicate makes Dictionary.Add throw.
            _session.ValidateSessionHandle();

            int[] attributeKeys = ImaqAttributeManager.GetPrivateAttributeKeys(_session.Handle);

            for (int i = 0; i < attributeKeys.Length; ++i)
            {
                if (attributeKeys[i] == key)
                {
                    AddAttribute(attributeKeys[i]);
                    return;
                }
            }

            // Reached when the key is not in the private list, including when that list is empty.
            throw ExceptionBuilder.NonexistentPrivateAttribute();
        }

        #endregion
    }
}
