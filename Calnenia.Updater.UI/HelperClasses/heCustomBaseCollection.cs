/*
 * Implements a change-tracking list for UI data binding. Items added through the list are marked
 * New and given the collection as Owner. Removed or cleared items are marked Deleted and kept in a
 * removed-items list until AcceptChanges resets every remaining item to Unchanged, recursing
 * through detail collections. A collection whose Parent is set acts as a detail list of that
 * object: insertions and removals mark the parent Modified, and change events are forwarded up to
 * the parent's owning collection, so only a root collection raises ListChanged and
 * PropertyChanged. The generic subclass adds typed IList access and the element type used by
 * ITypedList.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace Calnenia.Updater.UI.HelperClasses
{
    #region heCustomBaseCollection

    [Serializable]
    public class heCustomBaseCollection : CollectionBase, ITypedList, IheCustomBaseCollection
    {
        private bool _DisableEvents = false;

        public Type ObjectType { get; private set; }
        /// <summary>
        /// heCustomBaseObject's constructor assigns this when the collection is a detail property
        /// of that object.
        /// </summary>
        public heCustomBaseObject Parent { get; internal set; }
        /// <summary>
        /// True when any item is not Unchanged, or when any item was removed since the last
        /// AcceptChanges.
        /// </summary>
        public bool IsDirty
        {
            get
            {
                return this.Cast<heCustomBaseObject>().Any(x => x.ObjectState != heCustomBaseObject.ObjectStateEnum.Unchanged) || _RemovedItems.Count > 0;
            }
        }
        /// <summary>
        /// Rules are looked up by property name when an item is asked for a column error. They are
        /// not serialized, so Init recreates the list after deserialization.
        /// </summary>
        [NonSerialized]
        protected internal List<heCustomBaseFieldRule> Rules = new List<heCustomBaseFieldRule>();

        [field: NonSerialized]
        public event heCustomObjPropChangedEventHandler PropertyChanged;

        [field: NonSerialized]
        public event ListChangedEventHandler ListChanged;

        /// <summary>
        /// Items leave the list on removal but stay here so GetRemovedItems can still report them.
        /// </summary>
        private List<heCustomBaseObject> _RemovedItems = new List<heCustomBaseObject>();

        public heCustomBaseCollection(Type objectType)
        {
            ObjectType = objectType;

            Init();
        }

        protected virtual void Init()
        {
            if (Rules == null)
            {
                Rules = new List<heCustomBaseFieldRule>();
            }
        }

        /// <summary>
        /// Goes through CollectionBase.List so the OnInsertComplete hook runs.
        /// </summary>
        public void Add(heCustomBaseObject obj)
        {
            List.Add(obj);
        }

        public void AddRange(IEnumerable<heCustomBaseObject> list)
        {
            foreach (var item in list)
            {
                Add(item);
            }
        }

        public void Remove(heCustomBaseObject obj)
        {
            List.Remove(obj);
        }

        /// <summary>
        /// Runs after each insertion. Any inserted item becomes New, even if InitProps had already
        /// marked it Modified.
        /// </summary>
        protected override void OnInsertComplete(int index, object value)
        {
            base.OnInsertComplete(index, value);

            ((heCustomBaseObject)value).ObjectState = heCustomBaseObject.ObjectStateEnum.New;
            ((heCustomBaseObject)value).Owner = this;

            if (Parent != null)
            {
                Parent.SetModified();
            }

            OnListChanged(value, ListChangedType.ItemAdded, index, -1);
        }

        protected override void OnRemoveComplete(int index, object value)
        {
            base.OnRemoveComplete(index, value);

            ((heCustomBaseObject)value).ObjectState = heCustomBaseObject.ObjectStateEnum.Deleted;
            _RemovedItems.Add((heCustomBaseObject)value);

            if (Parent != null)
            {
                Parent.SetModified();
            }

            OnListChanged(value, ListChangedType.ItemDeleted, index, -1);
        }

        /// <summary>
        /// A replaced item is tracked as removed and its successor as inserted.
        /// </summary>
        protected override void OnSetComplete(int index, object oldValue, object newValue)
        {
            base.OnSetComplete(index, oldValue, newValue);

            OnRemoveComplete(index, oldValue);
            OnInsertComplete(index, newValue);
        }

        /// <summary>
        /// CollectionBase calls OnClear before emptying the list and does not call OnRemoveComplete
        /// for each item. So items are marked Deleted here, while List still holds them, and a
        /// single Reset notification replaces per-item events.
        /// </summary>
        protected override void OnClear()
        {
            base.OnClear();

            foreach (var obj in List)
            {
                ((heCustomBaseObject)obj).ObjectState = heCustomBaseObject.ObjectStateEnum.Deleted;
                _RemovedItems.Add((heCustomBaseObject)obj);
            }

            if (Parent != null)
            {
                Parent.SetModified();
            }

            OnListChanged(null, ListChangedType.Reset, -1, -1);
        }

        string ITypedList.GetListName(PropertyDescriptor[] listAccessors)
        {
            return ObjectType.Name;
        }

        /// <summary>
        /// With no accessors, binding sees the properties of ObjectType. For a nested list, the
        /// last accessor is the property holding the child collection, and its element type is read
        /// by invoking the static GetObjectType on that property's type. An accessor of any other
        /// type yields an empty set.
        /// </summary>
        PropertyDescriptorCollection ITypedList.GetItemProperties(PropertyDescriptor[] listAccessors)
        {
            if (listAccessors != null && listAccessors.Length > 0)
            {
                var prop = listAccessors[listAccessors.Length - 1];

                if (prop.PropertyType.IsSubclassOf(typeof(heCustomBaseCollection)))
                {
                    var mi = prop.PropertyType.GetMethod("GetObjectType", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy | BindingFlags.InvokeMethod);
                    var objType = mi.Invoke(null, null) as Type;

                    return TypeDescriptor.GetProperties(objType);
                }
            }
            else
            {
                return TypeDescriptor.GetProperties(ObjectType);
            }

            return new PropertyDescriptorCollection(null);
        }

        /// <summary>
        /// Called when an item's field changes. ItemChanged is raised before the _DisableEvents
        /// check, so it is sent even while events are disabled; only the property notification is
        /// suppressed. The index is -1 because the item's position is not looked up.
        /// </summary>
        void IheCustomBaseCollection.OnPropertyChanged(heCustomBaseObject sender, string propertyName, object oldValue)
        {
            OnListChanged(sender, ListChangedType.ItemChanged, -1, -1);

            if (_DisableEvents) return;

            if (Parent != null)
            {
                Parent.OnPropertyChanged(sender, propertyName, oldValue);
            }
            else
            {
                PropertyChanged?.Invoke(sender, new heCustomObjPropChangedEventArgs(propertyName, oldValue));
            }
        }

        /// <summary>
        /// Detail collections do not raise events themselves. They hand the change to their parent
        /// object's owning collection, which repeats the step until a collection without a Parent
        /// raises ListChanged. If the parent has no Owner, the event is dropped.
        /// </summary>
        private void OnListChanged(object sender, ListChangedType type, int newIndex, int oldIndex)
        {
            if (Parent != null)
            {
                Parent.Owner?.OnListChanged(sender, type, newIndex, oldIndex);
            }
            else
            {
                ListChanged?.Invoke(sender, new ListChangedEventArgs(type, newIndex, oldIndex));
            }
        }

        public void EnableEvents()
        {
            _DisableEvents = false;
        }

        /// <summary>
        /// Affects only PropertyChanged forwarding; ListChanged is still raised.
        /// </summary>
        public void DisableEvents()
        {
            _DisableEvents = true;
        }

        /// <summary>
        /// Forgets removed items and marks every remaining item Unchanged, then does the same for
        /// each detail collection of each item.
        /// </summary>
        public void AcceptChanges()
        {
            _RemovedItems.Clear();

            foreach (heCustomBaseObject obj in List)
            {
                obj.ObjectState = heCustomBaseObject.ObjectStateEnum.Unchanged;

                // Owner is excluded because its type is also a heCustomBaseCollection, and
                // following it would lead back up to this collection.
                var propInfoList = obj.GetType().GetProperties()
                    .Where(x => (!x.Name.Equals(nameof(heCustomBaseObject.Owner), StringComparison.OrdinalIgnoreCase)) &&
                                (typeof(heCustomBaseCollection).IsAssignableFrom(x.PropertyType)));

                foreach (PropertyInfo propertyInfo in propInfoList)
                {
                    (propertyInfo.GetValue(obj, null) as heCustomBaseCollection).AcceptChanges();
                }
            }
        }

        public bool HasAnyChanges()
        {
            return HasChanges(new List<heCustomBaseObject.ObjectStateEnum> { heCustomBaseObject.ObjectStateEnum.New, heCustomBaseObject.ObjectStateEnum.Modified, heCustomBaseObject.ObjectStateEnum.Deleted });
        }

        public bool HasNewRecords()
        {
            return HasChanges(new List<heCustomBaseObject.ObjectStateEnum> { heCustomBaseObject.ObjectStateEnum.New });
        }

        public bool HasModifiedRecords()
        {
            return HasChanges(new List<heCustomBaseObject.ObjectStateEnum> { heCustomBaseObject.ObjectStateEnum.Modified });
        }

        public bool HasDeletedRecords()
        {
            return HasChanges(new List<heCustomBaseObject.ObjectStateEnum> { heCustomBaseObject.ObjectStateEnum.Deleted });
        }

        /// <summary>
        /// Null or empty states give false. Items in this list are checked first. Only if none
        /// matches does the check descend into each item's detail collections, which recurse
        /// through HasChanges again.
        /// </summary>
        public bool HasChanges(List<heCustomBaseObject.ObjectStateEnum> states)
        {
            bool result = false;

            if (states == null || states.Count == 0) return result;

            result = this.Cast<heCustomBaseObject>().Any(p => states.Contains(p.ObjectState));

            if (result) return result;

            foreach (var item in List)
            {
                result = ((heCustomBaseObject)item).HasChangesInDetails(states);

                if (result) break;
            }

            return result;
        }

        /// <summary>
        /// BinaryFormatter runs neither constructors nor field initializers, and Rules is not
        /// serialized, so Init restores an empty rule list.
        /// </summary>
        [OnDeserialized()]
        internal void OnDeserializedMethod(StreamingContext context)
        {
            Init();
        }

        /// <summary>
        /// Returns a copy, so callers cannot change the tracked list.
        /// </summary>
        public List<heCustomBaseObject> GetRemovedItems()
        {
            return _RemovedItems.ToList();
        }

        protected virtual string GetCaption(string columnName)
        {
            return null;
        }
    }

    [Serializable]
    public class heCustomBaseCollection<T> : heCustomBaseCollection, IList<T> where T : heCustomBaseObject
    {
        public heCustomBaseCollection()
            : base(typeof(T))
        {
        }

        /// <summary>
        /// A typed, get-only indexer; the as cast yields null if the slot holds a different type.
        /// </summary>
        public new T this[int index]
        {
            get
            {
                return (List[index] as T);
            }
        }

        T IList<T>.this[int index]
        {
            get
            {
                return (List[index] as T);
            }
            set
            {
                List[index] = value;
            }
        }

        public bool IsReadOnly
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Called through reflection by a parent list's GetItemProperties to learn the element type
        /// without needing an instance.
        /// </summary>
        internal static Type GetObjectType()
        {
            return typeof(T);
        }

        public void Add(T obj)
        {
            base.Add(obj);
        }

        public void AddRange(IEnumerable<T> objs)
        {
            base.AddRange(objs);
        }

        public bool Contains(T item)
        {
            return List.Contains(item);
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            List.CopyTo(array, arrayIndex);
        }

        public int IndexOf(T item)
        {
            return List.IndexOf(item);
        }

        public void Insert(int index, T item)
        {
            List.Insert(index, item);
        }

        public void Remove(T obj)
        {
            List.Remove(obj);
        }

        IEnumerator<T> IEnumerable<T>.GetEnumerator()
        {
            foreach (var item in List)
            {
                yield return (T)item;
            }
        }

        /// <summary>
        /// This explicit ICollection&lt;T&gt; form reports whether the item was found; the public
        /// Remove does not.
        /// </summary>
        bool ICollection<T>.Remove(T item)
        {
            if (List.IndexOf(item) >= 0)
            {
                List.Remove(item);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Does nothing if either item is missing or both are the same. The higher index is removed
        /// first so the lower one stays valid. For example, with [A,B,C,D] and Swap(C,A), the
        /// indexes are 0 and 2: removing gives [B,D], then inserting C at 0 and A at 2 gives
        /// [C,B,A,D]. Each step runs the tracking hooks, so both items end up New and also appear
        /// among the removed items.
        /// </summary>
        public void Swap(T obj1, T obj2)
        {
            if (!Contains(obj1) || !Contains(obj2)) return;

            List<int> indexes = new List<int> { IndexOf(obj1), IndexOf(obj2) };

            if (indexes[0] == indexes[1]) return;

            indexes.Sort();

            List<T> toSwap = new List<T> { this[indexes[0]], this[indexes[1]] };

            RemoveAt(indexes[1]);
            RemoveAt(indexes[0]);

            Insert(indexes[0], toSwap[1]);
            Insert(indexes[1], toSwap[0]);
        }

        /// <summary>
        /// An out-of-range position appends: with 3 items and pos 7, insertion starts at 3. Items
        /// keep their order because pos advances after each insert.
        /// </summary>
        public void InsertRange(int pos, List<T> items)
        {
            if (pos < 0 || pos > List.Count)
            {
                pos = List.Count;
            }

            foreach (var item in items)
            {
                Insert(pos, item);
                pos++;
            }
        }
    }

    #endregion
}
