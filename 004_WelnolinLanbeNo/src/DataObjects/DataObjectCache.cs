/*
 * Caches data objects under a key built from class, id and an optional point-of-view object, with
 * every dictionary access serialized by locking the dictionary. Update either stores a new object
 * or copies fresh data into the instance already cached and hands that instance back to the
 * caller. New objects may be auto-attached to monitoring and are watched for changes to
 * IsMonitored. Entries last TTL seconds, or a year while monitored. Invalidate only marks an entry
 * expired, and Purge later removes and disposes it. After Dispose, every lookup reports nothing
 * and Update does nothing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Welnolin.LanbeNo.DataObjects
{
  /// <summary>Provides temporary access to data objects.</summary>
  [TODO("clean out cache using timer")]
  internal sealed class DataObjectCache : IDisposable
  {
    /// <summary>
    /// One cached object with its expiry; ExpiresUtc stays writable so Invalidate and UpdateTTL can
    /// change the lifetime in place.
    /// </summary>
    private sealed class Entry
    {
      public readonly DataObject DataObject;
      public DateTime ExpiresUtc;
      public DataObjectReference PointOfView;

      /// <summary>
      /// An entry refreshed at 12:00:00 and not monitored stays valid through 12:01:00 inclusive.
      /// </summary>
      public bool IsValid
      {
        get { return this.ExpiresUtc >= DateTime.UtcNow; }
      }

      public Entry(DataObject dataObject, DataObjectReference pointOfView)
      {
        this.DataObject = dataObject;
        this.PointOfView = pointOfView;
        this.UpdateTTL();
      }

      /// <summary>
      /// Called when the entry is created and again when the monitoring state changes, so the
      /// lifetime always counts from the latest call.
      /// </summary>
      public void UpdateTTL()
      {
        if(this.DataObject.IsMonitored)
        {
          this.ExpiresUtc = DateTime.UtcNow.AddYears(1);
        }
        else
        {
          this.ExpiresUtc = DateTime.UtcNow.AddSeconds(TTL);
        }
      }
    }

    private const int TTL = 60; //seconds

    /// <summary>
    /// Keys come from GetKey; this dictionary is also the lock object for all cache state.
    /// </summary>
    private readonly IDictionary<string, Entry> m_Entries = new Dictionary<string, Entry>();
    private bool m_disposed;
    private readonly LogWriter m_Log;

    public DataObjectCache(LogWriter log)
    {
      m_Log = log;
    }

    public void Dispose()
    {
      this.Dispose(null);
    }

    /// <summary>
    /// The disposed flag is set before collecting, so a second call returns early; objects are
    /// gathered under the lock but disposed after it is released.
    /// </summary>
    public void Dispose(DataObjectReference pointOfView)
    {
      m_Log.Verbose("Dispose()");

      if (m_disposed)
      {
        return;
      }

      m_disposed = true;
      List<IDisposable> objects;

      lock (m_Entries)
      {
        objects = new List<IDisposable>(m_Entries.Count);

        foreach (var entry in m_Entries.Values)
        {
          objects.Add(entry.DataObject);
        }

        m_Entries.Clear();
      }

      if (m_Log.IsVerboseEnabled)
      {
        m_Log.Verbose(string.Format("disposing {0} data objects", objects.Count));
      }

      Utility.SafeDispose(objects.ToArray());
    }

    /// <summary>
    /// A null objectClass matches every class; a null pointOfView matches only objects whose
    /// context has no point of view. Expired entries not yet purged are still returned, because
    /// IsValid is not checked here.
    /// </summary>
    public IReadOnlyList<DataObject> GetAll(string objectClass = null, DataObjectReference pointOfView = null)
    {
      lock (m_Entries)
      {
        if (m_disposed)
        {
          return Empty<DataObject>.ReadOnlyList;
        }

        List<DataObject> objects = null;

        foreach (var pair in m_Entries)
        {
          var obj = pair.Value.DataObject;

          if (objectClass != null && obj.ObjectClass != objectClass)
          {
            continue;
          }

          var cx = obj.DataObjectContext;

          if (pointOfView is null)
          {
            if (cx.HasPointOfView)
            {
              continue;
            }
          }
          else
          {
            if (!cx.HasPointOfView || !cx.PointOfView.Equals(pointOfView))
            {
              continue;
            }
          }

          (objects ??= new List<DataObject>()).Add(obj);
        }

        return objects ?? (IReadOnlyList<DataObject>)Empty<DataObject>.ReadOnlyList;
      }
    }

    /// <summary>
    /// Expiry is set to DateTime.MinValue so lookups miss the entry, but it stays in the dictionary
    /// until Purge. The method returns true only when the entry exists, is still valid and the
    /// predicate (if any) accepts it.
    /// </summary>
    public bool Invalidate(string objectClass, string objectId, DataObjectReference pointOfView, Predicate<DataObject> predicate = null)
    {
      Constraints.NotNullOrEmpty(objectClass, "objectClass");
      Constraints.NotNullOrEmpty(objectId, "objectId");

      if (m_Log.IsVerboseEnabled)
      {
        m_Log.Verbose("Invalidate(" + objectClass + ", " + objectId + ")");
      }

      var key = GetKey(objectClass, objectId, pointOfView);

      lock (m_Entries)
      {
        if (!m_disposed)
        {
          if (m_Entries.TryGetValue(key, out var entry) && entry.IsValid)
          {
            if (predicate is null || predicate(entry.DataObject))
            {
              entry.ExpiresUtc = DateTime.MinValue;
              return true;
            }
          }
        }
      }

      return false;
    }

    /// <summary>
    /// Expired pairs are collected first and removed afterwards, because a Dictionary cannot be
    /// changed while it is being enumerated.
    /// </summary>
    public void Purge()
    {
      lock (m_Entries)
      {
        if (m_disposed)
        {
          return;
        }

        List<KeyValuePair<string, Entry>> obsoletes = null;

        foreach (var e in m_Entries)
        {
          if (!e.Value.IsValid)
          {
            (obsoletes ?? (obsoletes = new List<KeyValuePair<string, Entry>>())).Add(e);
          }
        }

        if (obsoletes is null)
        {
          return;
        }

        for (int i = 0, l = obsoletes.Count; i < l; i++)
        {
          var e = obsoletes[i];
          m_Entries.Remove(e.Key);
          ((IDisposable)e.Value.DataObject).Dispose();
        }
      }
    }

    public bool TryGetDataObject(string objectClass, string objectId, DataObjectReference pointOfView, out DataObject dataObject)
    {
      Constraints.NotNullOrEmpty(objectClass, "objectClass");
      Constraints.NotNullOrEmpty(objectId, "objectId");

      if (m_Log.IsVerboseEnabled)
      {
        m_Log.Verbose("TryGetDataObject(" + objectClass + ", " + objectId + ")");
      }

      var key = GetKey(objectClass, objectId, pointOfView);

      lock (m_Entries)
      {
        if (!m_disposed)
        {
          // An expired entry counts as absent even though it is still stored.
          if (m_Entries.TryGetValue(key, out var entry) && entry.IsValid)
          {
            dataObject = entry.DataObject;
            return true;
          }
        }
      }

      dataObject = null;
      return false;
    }

    [TODO("this is bad; we have no relation between expected class")]
    public bool TryGetDataObject(Uri uri, DataObjectReference pointOfView, out DataObject dataObject)
    {
      Constraints.NotNull(uri, "uri");

      // The URI is normalized through PhoneNumber so it compares equal to the first Extension
      // attribute string; this is a linear scan over every entry, and the first match wins.
      if(!PhoneNumber.TryParse(uri.ToString(), out var number))
      {
        dataObject = null;
        return false;
      }

      var network = number.ToString();

      lock(m_Entries)
      {
        if(!m_disposed)
        {
          foreach(var pair in m_Entries)
          {
            var obj = pair.Value.DataObject;

            // With a null pointOfView, objects from any context can match; expiry is not checked.
            if (pointOfView != null)
            {
              if (!pointOfView.Equals(obj.DataObjectContext.PointOfView))
              {
                continue;
              }
            }

            if (obj.TryGetAttribute(DataAttribute.Extension, out var attribute) && attribute.GetString() == network)
            {
              dataObject = obj;
              return true;
            }
          }
        }
      }

      dataObject = null;
      return false;
    }

    public void Update(WPContext cx, ref DataObject obj, bool partial, DataObjectReference pointOfView)
    {
      bool contains;
      Entry entry;
      // The key uses the pointOfView argument, not the object's own context.
      var key = GetKey(obj.ObjectClass, obj.ObjectId, pointOfView);

      lock (m_Entries)
      {
        if (m_disposed)
        {
          return;
        }

        if (!(contains = m_Entries.TryGetValue(key, out entry)))
        {
          // The Entry constructor sets a TTL before monitoring is attached, which is why UpdateTTL
          // runs again below.
          m_Entries.Add(key, entry = new Entry(obj, pointOfView));
        }

        // existing

        if (contains)
        {
          // The partial flag is passed through to CopyTo. Afterwards the caller's reference points
          // at the cached instance, so all callers share one object per key.
          obj.CopyTo(entry.DataObject, partial); //refresh
          obj = entry.DataObject; //switch

          return;
        }
      }

      // new

      if(cx.Session.Current?.Monitoring.AutoAttach(obj) ?? false)
      {
        entry.UpdateTTL();
      }

      // The handler is subscribed only for newly added objects, because the existing-entry path
      // returns before this point.
      obj.PropertyChanged += this.DataObject_PropertyChanged;
    }

    /// <summary>
    /// Only IsMonitored changes matter. The key is rebuilt from the object's own point of view, so
    /// it finds the entry only when that matches the pointOfView given to Update. Expired entries
    /// are not revived.
    /// </summary>
    private void DataObject_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
      var obj = (DataObject)sender;

      if (e.PropertyName == nameof(DataObject.IsMonitored))
      {
        var key = GetKey(obj.ObjectClass, obj.ObjectId, obj.DataObjectContext.PointOfView);
        bool contains;
        Entry entry;

        lock (m_Entries)
        {
          if (m_disposed)
          {
            return;
          }

          contains = m_Entries.TryGetValue(key, out entry);
        }

        if (contains && entry.IsValid)
        {
          entry.UpdateTTL();
        }
      }
    }

    private static string GetKey(string @class, string id, DataObjectReference pointOfView)
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      string getKey(string s, string i)
      {
        // Class and id are joined by '\0', which neither holds, so distinct pairs give distinct
        // keys.
        return s + "\0" + i;
      }

      var key = getKey(@class, id);

      // Example: class "user", id "42" with no point of view gives "user", NUL, "42"; a point of
      // view of class "site", id "7" is prefixed, giving "site", NUL, "7", NUL, "user", NUL, "42".
      return pointOfView is null
        ? key
        : getKey(pointOfView.ObjectClass, pointOfView.ObjectId) + "\0" + key;
    }
  }
}
