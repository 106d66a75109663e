/*
 * Base class for editable UI rows that wrap an updater object. Setting UpdaterObject keeps a deep
 * copy as a snapshot, and InitProps copies same-named values into the row. SetField records later
 * edits: it marks the row Modified, propagates that up through the owning collection's parent
 * objects, and sends a notification to the owning collection. Properties whose type is a
 * heCustomBaseCollection are detail collections. They are created in the constructor with the row
 * as their Parent and are searched recursively by the HasChangesInDetails methods. IDataErrorInfo
 * is answered from the owning collection's rules.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;

namespace Calnenia.Updater.UI.HelperClasses
{
    #region heCustomBaseObject

    [Serializable]
    public class heCustomBaseObject : IDataErrorInfo
    {
        private object _UpdaterObject;

        public heCustomBaseCollection Owner { get; internal set; }
        public ObjectStateEnum ObjectState { get; internal set; }

        public string Error => GetAllErrors();

        public string this[string columnName] => GetColumnError(columnName);

        protected object UpdaterObject
        {
            get => _UpdaterObject;
            set
            {
                _UpdaterObject = value;
                // Copy serializes with BinaryFormatter, so the wrapped object must be
                // serializable. The snapshot is retaken on every assignment.
                UpdaterObjectSnapshot = Copy(_UpdaterObject);
            } //with that every time we set an updater object we take a copy of the object as it was then
        }
        protected object UpdaterObjectSnapshot { get; set; } 
        //the corresponding object of the repository as it was at the moment of loading. This object
        //does not change upon saving of the caller object. It is used to notify if a field was modified
        //or not.

        public enum ObjectStateEnum
        {
            Unchanged = 0,
            New = 1,
            Modified = 2,
            Deleted = 3
        }

        /// <summary>
        /// Runs before any derived constructor body, so detail collections already exist when
        /// InitProps runs there. Activator needs each collection type to have a public
        /// parameterless constructor.
        /// </summary>
        public heCustomBaseObject()
        {
            //initialize all detail collections
            var properties = GetDetailCollections();

            foreach (var propertyInfo in properties)
            {
                object detailCollection = Activator.CreateInstance(propertyInfo.PropertyType);
                var parentProperty = detailCollection.GetType().GetProperty("Parent");
                if (parentProperty != null)
                {
                    parentProperty.SetValue(detailCollection, this, null);
                }
                propertyInfo.SetValue(this, detailCollection, null);
            }
        }

        /// <summary>
        /// Only Unchanged becomes Modified; New and Deleted are kept. The call then climbs to the
        /// object owning the collection that holds this one, marking each ancestor the same way.
        /// </summary>
        internal void SetModified()
        {
            if (ObjectState == ObjectStateEnum.Unchanged) ObjectState = ObjectStateEnum.Modified;

            Owner?.Parent?.SetModified();
        }
        
        internal void OnPropertyChanged(heCustomBaseObject sender, string propertyName, object oldValue)
        {
            ((IheCustomBaseCollection)Owner)?.OnPropertyChanged(sender, propertyName, oldValue);
        }

        /// <summary>
        /// Sets each writable property from the wrapped object's property of the same name, leaving
        /// alone names the wrapped object lacks. Owner and ObjectState have setters too, so they
        /// are skipped explicitly. Values go through the setters, so their SetField logic runs.
        /// </summary>
        protected void InitProps(object updaterObject)
        {
            foreach (PropertyInfo p in GetType().GetProperties().Where(x => x.CanWrite).ToList())
            {
                if (p.Name == nameof(Owner)) continue;
                if (p.Name == nameof(ObjectState)) continue;

                var pInfo = updaterObject.GetType().GetProperty(p.Name);
                if (pInfo != null)
                {
                    p.SetValue(this, pInfo.GetValue(updaterObject, null)); 
                }
            }
        }

        public virtual void RefreshObject()
        {
            InitProps(UpdaterObject); //typically you will want to override this method to handle
                                      //details not initialized here
        }

        /// <summary>
        /// Equal values return false with no state change or event. Otherwise the old value travels
        /// with the notification.
        /// </summary>
        protected virtual bool SetField<T>(ref T field, T value, string propertyName)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;

            T oldValue = field;
            field = value;
            SetModified();
            OnPropertyChanged(this, propertyName, oldValue);

            return true;
        }

        /// <summary>
        /// A null value gives default(T); otherwise the value is cast directly. A boxed value must
        /// match T exactly, so reading an int property as long throws.
        /// </summary>
        public T GetValue<T>(string propertyName)
        {
            var value = GetValue(this, propertyName);

            return value != null ? (T) value : default(T);
        }
        /// <summary>
        /// Reads from the snapshot, so the name must be a property of the wrapped type. A missing
        /// property or a null value gives default(T).
        /// </summary>
        public T GetOriginalValue<T>(string propertyName)
        {
            var pInfo = UpdaterObjectSnapshot.GetType().GetProperty(propertyName);

            if (pInfo == null) return default(T);

            var value = pInfo.GetValue(UpdaterObjectSnapshot, null);

            if (value == null) return default(T);
            
            return (T)value;
        }

        internal object GetValue(object obj, string propertyName)
        {
            var pInfo = obj.GetType().GetProperty(propertyName);

            if (pInfo == null) throw new MissingMemberException();
            
            return pInfo.GetValue(obj, null);
        }

        public void SetValue(string propertyName, object value)
        {
            SetValue(this, propertyName, value);
        }

        internal void SetValue(object obj, string propertyName, object value)
        {
            var pInfo = obj.GetType().GetProperty(propertyName);

            if (pInfo == null) throw new MissingMemberException();

            pInfo.SetValue(obj, value, null);
        }
        
        /// <summary>
        /// A deep copy through BinaryFormatter that also copies the Owner collection reachable
        /// through its backing field.
        /// </summary>
        public heCustomBaseObject Clone()
        {
            using (var ms = new MemoryStream())
            {
                var bf = new BinaryFormatter();
                bf.Serialize(ms, this);
                ms.Position = 0;
                return (heCustomBaseObject)bf.Deserialize(ms);
            }
        }

        public object Copy(object sourceObj)
        {
            using (var ms = new MemoryStream())
            {
                var bf = new BinaryFormatter();
                bf.Serialize(ms, sourceObj);
                ms.Position = 0;
                return bf.Deserialize(ms);
            }
        }

        public bool HasProperty(string propertyName)
        {
            return GetType().GetProperty(propertyName) != null;
        }

        /// <summary>
        /// Compares the row's current value with the snapshot's property of the same name, so both
        /// types need that property or MissingMemberException is thrown. Comparer.Default treats
        /// two nulls as equal and otherwise needs IComparable values.
        /// </summary>
        public bool FieldIsModified(string propertyName)
        {
            var currentValue = GetValue(this, propertyName);
            var originalValue = GetValue(UpdaterObjectSnapshot, propertyName);
            
            return Comparer.Default.Compare(currentValue, originalValue) != 0;
        }

        /// <summary>
        /// Backs the IDataErrorInfo indexer. With no owner, or no rule for the column, the result
        /// is null, which binding reads as no error.
        /// </summary>
        private string GetColumnError(string columnName)
        {
            return Owner?.Rules?.FirstOrDefault(x => x.PropertyName.Equals(columnName))?.CheckField(this);
        }

        protected virtual string GetAllErrors()
        {
            return null;
        }

        public bool HasAnyChangesInDetails()
        {
            return HasChangesInDetails(new List<ObjectStateEnum> { ObjectStateEnum.New, ObjectStateEnum.Modified, ObjectStateEnum.Deleted });
        }

        public bool HasNewRecordsInDetails()
        {
            return HasChangesInDetails(new List<ObjectStateEnum> { ObjectStateEnum.New });
        }

        public bool HasModifiedRecordsInDetails()
        {
            return HasChangesInDetails(new List<ObjectStateEnum> { ObjectStateEnum.Modified });
        }

        public bool HasDeletedRecordsInDetails()
        {
            return HasChangesInDetails(new List<ObjectStateEnum> { ObjectStateEnum.Deleted });
        }

        /// <summary>
        /// Null or empty states give false. The search stops at the first detail collection that
        /// reports a match.
        /// </summary>
        internal bool HasChangesInDetails(List<ObjectStateEnum> states)
        {
            bool result = false;
            
            if (states == null || states.Count == 0) return result;

            var properties = GetDetailCollections();

            foreach (PropertyInfo propertyInfo in properties)
            {
                result = (propertyInfo.GetValue(this, null) as heCustomBaseCollection).HasChanges(states);

                if (result) break;
            }

            return result;
        }

        /// <summary>
        /// Owner is excluded because it is also typed as a heCustomBaseCollection; without this,
        /// the owning collection would count as a detail.
        /// </summary>
        private IEnumerable<PropertyInfo> GetDetailCollections()
        {
            return GetType().GetProperties()
                .Where(x => (!x.Name.Equals(nameof(Owner), StringComparison.OrdinalIgnoreCase)) &&
                            (typeof(heCustomBaseCollection).IsAssignableFrom(x.PropertyType)));
        }
    }
    #endregion
}
