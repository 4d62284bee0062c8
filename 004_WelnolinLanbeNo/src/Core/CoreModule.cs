using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Welnolin.LanbeNo.Connections;
using Welnolin.LanbeNo.DataObjects;
using Welnolin.LanbeNo.Schema;
using Welnolin.LanbeNo.Schema.Core;
using AppInfo = Welnolin.LanbeNo.Schema.Core.AppInfo;

namespace Welnolin.LanbeNo.Core
{
	/// <summary>
	/// The <see cref="WPModule"/> that manages system-related things like data objects,
	/// searches, and other miscellaneous actions that apply to the entire system.
	/// </summary>
	public sealed class CoreModule : WPModule
	{

		#region Constants

		/// <summary>
		/// The name of the <see cref="CoreModule"/>.
		/// </summary>
		public const string NAME = "Core";

		#endregion

		#region Fields

		private readonly IDictionary<string, SimpleMessage> m_Messages = new Dictionary<string, SimpleMessage>();
		private readonly DataObjectBroker m_DataObjectBroker;
		private readonly SearchBroker m_SearchBroker;

		private bool m_useDataObjectBroker = true;
		private bool m_useSearchBroker = true;

		#endregion

		#region Events

		///  <summary>
		///  Event raised when a simple message is received by LanbeNo.
		///  </summary>
		public event EventHandler<SimpleMessageReceivedEventArgs> MessageReceived;

		///  <summary>
		///  Event raised when the system status (aka service status) changes.
		///  </summary>
		public event EventHandler<ServerSystemStatusChangedEventArgs> SystemStatusChanged;

		///  <summary>
		///	 Event raised when an update to the current app is available.
		///	 </summary>
		public event Action<UpdateAvailable> UpdateAvailable;

		#endregion

		#region Properties

		/// <summary>
		/// Gets the list of <see cref="SimpleMessage"/> objects.
		/// </summary>
		public IReadOnlyList<SimpleMessage> Messages
		{
			get
			{
				lock (m_Messages)
				{
					// The shared empty list avoids allocating when there are no messages;
					// otherwise a copy is made under the lock so callers can enumerate it while
					// notifications arrive.
					if (m_Messages.Count == 0)
						return Empty<SimpleMessage>.ReadOnlyList;
					return new List<SimpleMessage>(m_Messages.Values);
				}
			}
		}

		/// <summary>
		/// Returns <see cref="NAME"/>.
		/// </summary>
		public override string ModuleName => NAME;

		/// <summary>
		/// Indicates if data object operations should be routed through the <see cref="DataObjectBroker"/>.
		/// The default value is true.
		/// </summary>
		public bool UseDataObjectBroker
		{
			get { return m_useDataObjectBroker; }
			set
			{
				// Setting the same value does nothing and logs nothing; only real changes are
				// logged.
				if (m_useDataObjectBroker == value)
					return;
				p_Log.Info($"UseDataObjectResolverBroker = {value}");
				m_useDataObjectBroker = value;
			}
		}

		/// <summary>
		/// Indicates if search operations should be routed through the <see cref="SearchBroker"/>.
		/// The default value is true.
		/// </summary>
		public bool UseSearchBroker
		{
			get { return m_useSearchBroker; }
			set
			{
				if (m_useSearchBroker == value)
					return;
				p_Log.Info($"UseSearchBroker = {value}");
				m_useSearchBroker = value;
			}
		}

		#endregion

		#region Methods

		/// <summary>
		/// Each broker gets its own named child log and the same context as the module.
		/// </summary>
		internal CoreModule(LogWriter log, WPContext cx)
			: base(log, cx)
		{
			m_DataObjectBroker = new DataObjectBroker(log["DataObjectBroker"], cx);
			m_SearchBroker = new SearchBroker(log["SearchBroker"], cx);
		}

		/// <summary>
		/// Creates a new data object on the first data source in the broker's list that supports
		/// the write operation.
		/// </summary>
		/// <param name="dataObject">The data object to create; cannot be null.</param>
		/// <param name="cancellationToken">The cancellation token used to cancel the request.</param>
		/// <returns>The result from the request.</returns>
		/// <exception cref="ArgumentNullException"><i>dataObject</i> is null.</exception>
		public async Task<WPResult> CreateDataObjectAsync(DataObject dataObject, CancellationToken cancellationToken = default(CancellationToken))
		{
			if (dataObject == null)
				throw new ArgumentNullException(nameof(dataObject));
			if (p_Log.IsVerboseEnabled)
				p_Log.Verbose($"CreateDataObjectAsync({dataObject})");

			DataObjectCreateRequest request = new DataObjectCreateRequest
				{
					ObjectClass = dataObject.ObjectClass,
					ObjectId = dataObject.ObjectId,
					Attributes = SchemaUtility.CreateDictionary(dataObject),
					PointOfView = dataObject.DataObjectContext.PointOfViewString,
				};

			SendResult<DataObjectCreateResponse> response
				= await Context.Connection.SendAsync<DataObjectCreateResponse>(this, request, cancellationToken).SuppressContextFlow();
			return response.Result;
		}

		/// <summary>
		/// Creates a new instance of the given data object class.
		/// </summary>
		/// <param name="class">The name of the data object class; cannot be null or empty.</param>
		/// <param name="cx">The context to use; default to <see cref="DataObjectContext.Default"/>.</param>
		/// <returns>The instance that was created.</returns>
		/// <exception cref="ArgumentNullException"><i>class</i> is null.</exception>
		/// <exception cref="ArgumentException"><i>class</i> is empty.</exception>
		public DataObject CreateDataObjectInstance(string @class, [WPToken.Module(CoreModule.NAME, 2)] DataObjectContext cx = default(DataObjectContext))
		{
			Constraints.NotNullOrEmpty(@class, nameof(@class));
			if (p_Log.IsVerboseEnabled)
				p_Log.Verbose("CreateDataObjectInstance(" + @class + ")");

			return DataObjectFactory.Create(Context, cx, @class);
		}

		/// <summary>
		/// Creates a data object reference.
		/// </summary>
		/// <param name="class">The name of the class; cannot be null or empty.</param>
		/// <param name="id">The id of the object; cannot be null or empty.</param>
		/// <returns>A new <see cref="DataObjectReference"/> instance.</returns>
		/// <exception cref="ArgumentNullException">The <i>class</i> or <i>id</i> parameters are null.</exception>
		/// <exception cref="ArgumentException">The <i>class</i> or <i>id</i> parameters are empty.</exception>
		public DataObjectReference CreateDataObjectReference(string @class, string id)
		{
			Constraints.NotNullOrEmpty(@class, nameof(@class));
			Constraints.NotNullOrEmpty(id, nameof(id));
			return new DataObjectReference(Context, @class, id);
		}

		/// <summary>
		/// Delete the given data object.
		/// </summary>
		/// <param name="reference">The data object reference to delete.</param>
		/// <param name="cx">The data object context to use.</param>
		/// <returns>The result of the call.</returns>
		/// <exception cref="ArgumentNullException"><i>reference</i> is null.</exception>
		public async Task<WPResult> DeleteDataObjectAsync(DataObjectReference reference, [WPToken.Module(Core.CoreModule.NAME, 2)] DataObjectContext cx = default(DataObjectContext))
		{
			if (reference == null)
				throw new ArgumentNullException(nameof(reference));
			if (p_Log.IsVerboseEnabled)
				p_Log.Verbose($"DeleteDataObjectAsync({reference})");

			// When the reference is a full DataObject, its own context replaces the cx argument,
			// so the point of view sent and invalidated matches the object.
			DataObject dataObject = reference as DataObject;
			if (dataObject != null)
				cx = dataObject.DataObjectContext;

			DataObjectDeleteRequest request = new DataObjectDeleteRequest
				{
					ObjectClass = reference.ObjectClass,
					ObjectId = reference.ObjectId,
					PointOfView = cx.PointOfViewString,
				};

			SendResult<DataObjectDeleteResponse> result
				= await Context.Connection.SendAsync<DataObjectDeleteResponse>(this, request).SuppressContextFlow();
			// The cache entry is removed only after a successful delete; on failure the cached
			// object stays so later queries still find it.
			if (result.Result)
				Context.DataObjectCache.Invalidate(reference.ObjectClass, reference.ObjectId, cx.PointOfView);
			return result.Result;
		}

		/// <summary>
		/// Gets information about the current app (provided during LanbeNo initialization) and
		/// if there are updates available for the app.
		/// </summary>
		/// <param name="invokeUpdateAvailableEvent">If true, the <see cref="UpdateAvailable"/> event
		/// will be invoked if an update is available.</param>
		/// <param name="cancellationToken">The cancellation token used to abort the request.</param>
		/// <returns>A <see cref="UpdateAvailable"/> instance.</returns>
		public async Task<WPOutput<UpdateAvailable>> GetCurrentAppInfoAsync(
		 	bool invokeUpdateAvailableEvent = true,
		 	CancellationToken cancellationToken = default(CancellationToken))
		{
			LogWriter log = p_Log;
			if (log.IsVerboseEnabled)
				log.Verbose($"GetCurrentAppInfo({invokeUpdateAvailableEvent})");

			AppInfoRequest request = new AppInfoRequest()
				{
					App = Context.GetAppInfo(),
				};

			SendResult<AppInfoResponse> response = await Context.Connection.SendAsync<AppInfoResponse>(this, request, cancellationToken).SuppressContextFlow();
			if (response.Result)
			{
				// NOTE: response.Response.Application might be null
				AppInfo info = response.Response.Application;
				// A success response with no Application means the current app is up to date; the
				// output then carries Success with no UpdateAvailable value.
				if (info == null)
				{
					log.Info("received success response to app info request but no newer version is available");
					return new WPOutput<UpdateAvailable>(WPResult.Success);
				}

				log.Info("update available; version: " + info.Version);
				UpdateAvailable available = new UpdateAvailable(log["UpdateAvailable"], info);
				if (invokeUpdateAvailableEvent)
				{
					// Cancellation is checked only here, after the response has arrived, so a
					// cancelled token stops the event but the update was still found.
					if (cancellationToken.IsCancellationRequested)
						return new WPOutput<UpdateAvailable>(ErrorCode.Cancelled, "CancellationToken");
					// The delegate is copied before the null check so it cannot become null
					// between the check and the call; unlike InvokeUpdateAvailable, exceptions
					// from this handler reach the caller.
					Action<UpdateAvailable> handler = UpdateAvailable;
					if (handler != null)
					{
						log.Debug("invoking UpdateAvailable event");
						handler(available);
					}
					else
						log.Verbose("invokeUpdateAvailableEvent=true but event UpdateAvailable not set");
				}
				return new WPOutput<UpdateAvailable>(available);
			}
			
			log.Info($"failed to request current app info: {response.Result}");
			return new WPOutput<UpdateAvailable>(response.Result);
		}

		/// <summary>
		/// Gets an arbitrary XML object from the server.
		/// </summary>
		/// <typeparam name="T">The type of the object to create.</typeparam>
		/// <param name="key">The unique key of the object; cannot be null or empty.</param>
		/// <param name="cx">The context to use; default to <see cref="DataObjectContext.Default"/>.</param>
		/// <param name="cancellationToken">The cancellation token to with which to cancel the request.</param>
		/// <returns>An instance of <see cref="T"/>.</returns>
		/// <exception cref="ArgumentException">The <i>key</i> is null or empty.</exception>
		[WPToken.Module(CoreModule.NAME, 6)]
		public async Task<WPOutput<T>> GetXmlObject<T>(string key, DataObjectContext cx = default(DataObjectContext),
		                                          CancellationToken cancellationToken = default(CancellationToken))
				where T : XmlObject, new()
		{
			if (String.IsNullOrEmpty(key))
				throw new ArgumentException("key cannot be null or empty", nameof(key));

			LogWriter log = p_Log;
			if (log.IsVerboseEnabled)
				log.Verbose($"GetXmlObject<{typeof(T).Name}>({key}, {cx})");

			XmlGetRequest request = new XmlGetRequest
				{
					Key = key,
					POV = cx.PointOfViewString,
				};

			SendResult<XmlGetResponse> result = await Context.Connection.SendAsync<XmlGetResponse>(this, request, cancellationToken).SuppressContextFlow();
			if (result.Result)
			{
				// The new() constraint lets a fresh instance be built and filled from the returned
				// XML string; any failure in Deserialize reaches the caller.
				T obj = new T();
				obj.Deserialize(result.Response.XmlString);
				return new WPOutput<T>(obj);
			}

			return new WPOutput<T>(result.Result);
		}


		/// <summary>
		/// Invokes an attribute function on the given <see cref="DataObjectReference"/>. The
		/// attribute must be using <see cref="DataAttributeType.Function"/>.
		/// </summary>
		/// <param name="reference">The data object to be invoked; cannot be null.</param>
		/// <param name="attribute">The attribute to invoke; cannot be null and must be a
		/// function attribute.</param>
		/// <param name="args">Arguments to pass to the function; cannot be null.</param>
		/// <param name="cx">The context to use; default to <see cref="DataObjectContext.Default"/>.</param>
		/// <returns>The result of the invocation.</returns>
		/// <exception cref="ArgumentNullException"><i>reference</i> is null.</exception>
		/// <exception cref="ArgumentException">The attribute is not a function.</exception>
		public async Task<WPOutput<object[]>> InvokeDataObjectAsync(DataObjectReference reference, DataAttribute attribute,
		                                                            object[] args, [WPToken.Module(CoreModule.NAME, 2)] DataObjectContext cx = default(DataObjectContext))
		{
			if (reference == null)
				throw new ArgumentNullException(nameof(reference));
			// attribute is dereferenced with no null check, so a null attribute throws
			// NullReferenceException rather than ArgumentNullException.
			if (attribute.Type != DataAttributeType.Function)
				throw new ArgumentException("invalid attribute; type not supported", nameof(attribute));

			// convert any arguments to a string
			string[] arguments = new string[args.Length];
			for (int i = 0, len = args.Length; i < len; ++i)
				arguments[i] = args[i] != null ? (args[i].ToString() ?? "") : null;

			DataObjectInvokeRequest request
				= new DataObjectInvokeRequest
					{
						ObjectClass = reference.ObjectClass,
						ObjectId = reference.ObjectId,
						AttributeName = attribute.Name,
						Arguments = arguments,
						PointOfView = cx.PointOfViewString,
					};

			SendResult<DataObjectInvokeResponse> result
				= await Context.Connection.SendAsync<DataObjectInvokeResponse>(this, request).SuppressContextFlow();
			if (result.Result)
			{
				object[] o = result.Response.Result;
				return new WPOutput<object[]>(o);
			}

			return new WPOutput<object[]>(result.Result);
		}

		/// <summary>
		/// Posts an arbitrary XML object to the server.
		/// </summary>
		/// <param name="key">The key of the entity; cannot be null or empty.</param>
		/// <param name="xmlObject">The XML to post; cannot be null.</param>
		/// <param name="cx">The context to use; default to <see cref="DataObjectContext.Default"/>.</param>
		/// <param name="cancellationToken">The cancellation token to with which to cancel the request.</param>
		/// <returns>The result of the POST operation.</returns>
		/// <exception cref="ArgumentNullException">The <i>xmlObject</i> is null.</exception>
		/// <exception cref="ArgumentException">The <i>key</i> is null or empty.</exception>
		[WPToken.Module(CoreModule.NAME, 7)]
		public async Task<WPResult> PostXmlObject(string key, XmlObject xmlObject, DataObjectContext cx = default(DataObjectContext),
		                                          CancellationToken cancellationToken = default(CancellationToken))
		{
			if (String.IsNullOrEmpty(key))
				throw new ArgumentException("key cannot be null or empty", nameof(key));
			if (xmlObject == null)
				throw new ArgumentNullException(nameof(xmlObject));

			LogWriter log = p_Log;
			if (log.IsVerboseEnabled)
				log.Verbose($"PostXmlObject({key}, {xmlObject}, {cx})");

			XmlPostRequest request = new XmlPostRequest
				{
					Key = key,
					POV = cx.PointOfViewString,
					XmlString = xmlObject.Serialize(),
				};

			SendResult<XmlPostResponse> result = await Context.Connection.SendAsync<XmlPostResponse>(this, request, cancellationToken).SuppressContextFlow();
			return result.Result;
		}

		/// <summary>
		/// Queries for a single data object from a data source.
		/// </summary>
		/// <param name="reference">The data object reference to query; cannot be null, and must have
		/// a valid class and id.</param>
		/// <param name="cx">The context to use; default to <see cref="DataObjectContext.Default"/>.</param>
		/// <returns>The result of the query.</returns>
		/// <exception cref="ArgumentNullException"><i>reference</i> is null.</exception>
		/// <exception cref="ArgumentException">The data object reference is invalid.</exception>
		public async Task<WPOutput<DataObject>> QueryDataObjectAsync(DataObjectReference reference, [WPToken.Module(CoreModule.NAME, 2)] DataObjectContext cx = default(DataObjectContext))
		{
			if (reference == null)
				throw new ArgumentNullException(nameof(reference));
			if (p_Log.IsVerboseEnabled)
				p_Log.Verbose($"QueryDataObject({reference})");

			DataObject obj;
			// A cache hit returns at once with no request, so a cached object may differ from the
			// server until the entry is invalidated.
			if (Context.DataObjectCache.TryGetDataObject(reference.ObjectClass, reference.ObjectId, cx.PointOfView, out obj))
				return new WPOutput<DataObject>(obj);

			WPOutput<IReadOnlyList<DataObject>> query = await QueryDataObjectsInternalAsync(reference.ObjectClass, reference.ObjectId, cx).SuppressContextFlow();
			// Any count other than exactly one, including zero, is reported as NotSupported rather
			// than NotFound.
			if (query.Result)
			{
				if (query.Value.Count == 1)
				{
					obj = query.Value[0];
					p_Log.Info($"QueryDataObject success: {obj}");
					return new WPOutput<DataObject>(obj);
				}

				p_Log.Warn($"QueryDataObject was a success but received {query.Value.Count} data objects");
				return new WPOutput<DataObject>(WPResult.FromCode(ErrorCode.NotSupported));
			}
			return new WPOutput<DataObject>(query.Result);
		}

		/// <summary>
		/// Queries for the data object that has the given URI.
		/// </summary>
		/// <param name="uri">The data object URI to query; cannot be null.</param>
		/// <param name="cx">The context to use; default to <see cref="DataObjectContext.Default"/>.</param>
		/// <returns>The result of the query.</returns>
		/// <exception cref="ArgumentNullException"><i>uri</i> is null.</exception>
		public async Task<WPOutput<DataObject>> QueryDataObjectAsync(Uri uri, [WPToken.Module(CoreModule.NAME, 2)] DataObjectContext cx = default(DataObjectContext))
		{
			if (uri == null)
				throw new ArgumentNullException(nameof(uri));
			if (p_Log.IsVerboseEnabled)
				p_Log.Verbose($"QueryUriDataObjectAsync({uri})");

			DataObject obj;
			// The cache is checked by URI and point of view; on a miss the query is sent straight
			// to the connection and never goes through the broker.
			if (Context.DataObjectCache.TryGetDataObject(uri, cx.PointOfView, out obj))
				return new WPOutput<DataObject>(obj);

			DataObjectQueryRequest request
				= new DataObjectQueryRequest
					{
						Queries = new[] { new DataObjectQuery(null, null, uri.ToString()) },
						PointOfView = cx.PointOfViewString,
					};

			SendResult<DataObjectQueryResponse> result = await Context.Connection.SendAsync<DataObjectQueryResponse>(this, request).SuppressContextFlow();
			if (result.Result)
			{
				if ((result.Response.Result == null) || (result.Response.Result.Length == 0))
				{
					p_Log.Info($"no data object found for URI: {uri}");
					return new WPOutput<DataObject>(WPResult.FromCode(ErrorCode.NotFound));
				}
				
				// Only the first object of the first result is returned; any extra results or
				// objects are ignored. An empty object list from CreateDataObjects is reported
				// as NotFound.
				IReadOnlyList<DataObject> objects = result.Response.Result[0].CreateDataObjects(Context, cx);
				if (objects.Count == 0)
				{
					p_Log.Info($"no data object found for URI: {uri}");
					return new WPOutput<DataObject>(WPResult.FromCode(ErrorCode.NotFound));
				}
				DataObject o = objects[0];
				if (p_Log.IsDebugEnabled)
					p_Log.Debug($"QueryUriDataObjectAsync({uri}): {o}");
				return new WPOutput<DataObject>(o);
			}
			p_Log.Info($"failed to query data object URI '{uri}': {result.Result}");
			return new WPOutput<DataObject>(result.Result);
		}

		/// <summary>
		/// Queries for data objects from a data source.
		/// </summary>
		/// <typeparam name="T">The type of the data object class to query. Create a class that derives
		/// from <see cref="DataObject"/> and tag it with the <see cref="DataObjectClassAttribute"/> attribute.</typeparam>
		/// <param name="cx">The context to use; default to <see cref="DataObjectContext.Default"/>.</param>
		/// <returns>The data objects or null if failed.</returns>
		/// <exception cref="ArgumentException"><i>T</i> is not valid or has no <see cref="DataObjectClassAttribute"/>.</exception>
		public async Task<WPOutput<IReadOnlyList<T>>> QueryDataObjectsAsync<T>([WPToken.Module(CoreModule.NAME, 2)] DataObjectContext cx = default(DataObjectContext))
				where T : DataObject
		{
			// get the name of the class
			string objectClass = DataObjectFactory.GetClassNameFromType<T>();
			WPOutput<IReadOnlyList<DataObject>> query = await QueryDataObjectsAsync(objectClass, cx);
			// Objects that are not of type T are dropped silently, so the list can be shorter than
			// the server's result.
			if (query.Result && (query.Value != null))
			{
				List<T> results = new List<T>(query.Value.Count);
				for (int i = 0, cnt = query.Value.Count; i < cnt; ++i)
				{
					T obj = query.Value[i] as T;
					if (obj != null)
						results.Add(obj);
				}
				return new WPOutput<IReadOnlyList<T>>(results);
			}
			return new WPOutput<IReadOnlyList<T>>(query.Result);
		}

		/// <summary>
		/// Queries all data objects of the given class.
		/// </summary>
		/// <param name="objectClass">The data object class; cannot be null or empty.</param>
		/// <param name="cx">The context to use; default to <see cref="DataObjectContext.Default"/>.</param>
		/// <returns>The list of data objects, or empty list if none; or null if an error occurred.</returns>
		/// <exception cref="ArgumentNullException"><i>objectClass</i> is null.</exception>
		/// <exception cref="ArgumentException"><i>objectClass</i> is empty.</exception>
		public Task<WPOutput<IReadOnlyList<DataObject>>> QueryDataObjectsAsync(string objectClass, [WPToken.Module(CoreModule.NAME, 2)] DataObjectContext cx = default(DataObjectContext))
		{
			if (p_Log.IsVerboseEnabled)
				p_Log.Verbose("QueryDataObjects(" + objectClass + ")");
			// query all ids
			return QueryDataObjectsInternalAsync(objectClass, null, cx);
		}

		/// <summary>
		/// Queries multiple data objects.
		/// </summary>
		/// <param name="objectClasses">The names of the data object classes; cannot be null or empty.</param>
		/// <returns>A WPResult which indicates success or failure.  If success,
		/// The dictionary of data objects.</returns>
		public Task<WPOutput<IReadOnlyDictionary<string, IReadOnlyList<DataObject>>>> QueryDataObjectsAsync(params string[] objectClasses)
		{
			return QueryDataObjectsAsync(DataObjectContext.Default, objectClasses);
		}

		/// <summary>
		/// Queries multiple data objects.
		/// </summary>
		/// <param name="cx">The context to use.</param>
		/// <param name="objectClasses">The names of the data object classes; cannot be null or empty.</param>
		/// <returns>A WPResult which indicates success or failure.  If success,
		/// The dictionary of data objects.</returns>
		public async Task<WPOutput<IReadOnlyDictionary<string, IReadOnlyList<DataObject>>>> QueryDataObjectsAsync(
			[WPToken.Module(CoreModule.NAME, 2)] DataObjectContext cx, params string[] objectClasses)
		{
			if (objectClasses == null)
				throw new ArgumentNullException(nameof(objectClasses));
			if (objectClasses.Length == 0)
				throw new ArgumentException("objectClasses cannot be empty", nameof(objectClasses));

			// build the query request
			DataObjectQueryRequest request = new DataObjectQueryRequest
				{
					Queries = new DataObjectQuery[objectClasses.Length],
					PointOfView = cx.PointOfViewString
				};
			// One query is built per class name with null id and URI, which requests every object
			// of that class.
			for (int i = 0, len = objectClasses.Length; i < len; ++i)
				request.Queries[i] = new DataObjectQuery(objectClasses[i], null, null);

			SendResult<DataObjectQueryResponse> result = await Context.Connection.SendAsync<DataObjectQueryResponse>(this, request).SuppressContextFlow();
			
			if (result.Result)
			{
				if (p_Log.IsDebugEnabled)
					p_Log.Debug("data object query elapsed: " + result.Response.Elapsed);

				DataObjectQueryResult[] resultMap = result.Response.Result;
				
				// create the dictionary of return data objects
				IReadOnlyDictionary<string, IReadOnlyList<DataObject>> returnObjects;
				if ((resultMap == null) || (resultMap.Length == 0))
				{
					// empty
					returnObjects = Empty<string, IReadOnlyList<DataObject>>.ReadOnlyDictionary;
				}
				else
				{
					Dictionary<string, IReadOnlyList<DataObject>> returnResults
						= new Dictionary<string, IReadOnlyList<DataObject>>(resultMap.Length);

					for (int i = 0, len = resultMap.Length; i < len; ++i)
					{
						DataObjectQueryResult item = resultMap[i];
						if (item != null)
							returnResults.Add(item.ObjectClass, item.CreateDataObjects(Context, cx));
					}
					returnObjects = returnResults;
				}
				return new WPOutput<IReadOnlyDictionary<string, IReadOnlyList<DataObject>>>(returnObjects);
			}
			return new WPOutput<IReadOnlyDictionary<string, IReadOnlyList<DataObject>>>(result.Result);
		}

		/// <summary>
		/// Uses simple text and phone number queries to search for people, businesses, and
		/// other entities.
		/// </summary>
		/// <param name="args">The arguments for the search.</param>
		/// <param name="cx">The context to use; default to <see cref="DataObjectContext.Default"/>.</param>
		/// <returns>The result of the search.</returns>
		/// <exception cref="ArgumentNullException"><i>args</i> is null.</exception>
		public async Task<WPOutput<SearchResult>> SearchAsync(SearchArgs args, [WPToken.Module(CoreModule.NAME, 2)] DataObjectContext cx = default(DataObjectContext))
		{
			if (args == null)
				throw new ArgumentNullException("args");
			if (p_Log.IsVerboseEnabled)
				p_Log.Verbose($"SearchAsync({args})");

			// A search with neither text nor phone number returns NotFound without any request
			// being sent.
			if (String.IsNullOrEmpty(args.Text) && String.IsNullOrEmpty(args.PhoneNumber))
				return new WPOutput<SearchResult>(ErrorCode.NotFound, "Missing Text and PhoneNumber");

			// Only requests without a point of view use the broker; a context with one always goes
			// to the server directly so the view is applied.
			if (!cx.HasPointOfView && m_useSearchBroker)
				return await m_SearchBroker.SearchAsync(args, CancellationToken.None).SuppressContextFlow();

			// create the search request
			DataSearchRequest request = args.CreateRequest(cx);
			SendResult<DataSearchResponse> searchResult = await Context.Connection.SendAsync<DataSearchResponse>(this, request).SuppressContextFlow();
			if (searchResult.Result)
				return new WPOutput<SearchResult>(new SearchResult(Context, searchResult.Response));
			return new WPOutput<SearchResult>(searchResult.Result);
		}

		/// <summary>
		/// Updates an existing data object in the first data source in the broker's list that supports
		/// the write operation.
		/// </summary>
		/// <param name="dataObject">The data object to update; cannot be null.</param>
		/// <returns>The result from the request.</returns>
		/// <exception cref="ArgumentNullException"><i>dataObject</i> is null.</exception>
		public async Task<WPResult> UpdateDataObjectAsync(DataObject dataObject)
		{
			if (dataObject == null)
				throw new ArgumentNullException(nameof(dataObject));
			if (p_Log.IsVerboseEnabled)
				p_Log.Verbose($"UpdateDataObjectAsync({dataObject})");

			DataObjectContext cx = dataObject.DataObjectContext;
			DataObjectUpdateRequest request
				= new DataObjectUpdateRequest
					{
						ObjectClass = dataObject.ObjectClass,
						ObjectId = dataObject.ObjectId,
						Attributes = SchemaUtility.CreateDictionary(dataObject),
						PointOfView = cx.PointOfViewString,
					};
			SendResult<DataObjectUpdateResponse> result = await Context.Connection.SendAsync<DataObjectUpdateResponse>(this, request).SuppressContextFlow();
			return result.Result;
		}

		internal void ReceiveSimpleMessageNotification(SimpleMessageNotification notification)
		{
			// get the author
			DataObjectReference author;
			DataObjectReference.TryParse(Context, notification.Author, out author);
			SimpleMessage message;
			bool isNew = false;
			SimpleMessageSeverity severity = notification.GetSeverity();

			lock (m_Messages)
			{
				// A notification with no MessageId always produces a new message and is never
				// stored, so repeats of it raise MessageReceived each time instead of updating.
				if (String.IsNullOrEmpty(notification.MessageId) || (!m_Messages.TryGetValue(notification.MessageId, out message)))
				{
					isNew = true;
					message = new SimpleMessage(notification.MessageId, notification.FromUtc, notification.ToUtc, notification.MessageText, severity, author);
					if (!String.IsNullOrEmpty(message.Id))
						m_Messages.Add(message.Id, message);
				}
			}
			// The event is raised and the existing message is updated outside the lock, so a slow
			// handler never blocks other notifications or readers of Messages.
			if (isNew)
				MessageReceived?.Invoke(this, new SimpleMessageReceivedEventArgs(message));
			else
				message.Update(notification.FromUtc, notification.ToUtc, notification.MessageText, severity);
		}

		internal void ReceiveSystemStatusNotification(SystemStatusNotification notification)
		{
			// The delegate is copied once, so a handler removed after this point can still be
			// called; with no subscribers the status is not even parsed.
			EventHandler<ServerSystemStatusChangedEventArgs> handler = SystemStatusChanged;
			if (handler == null)
				return;

			// try to parse the status
			ServerSystemStatus status;
			// Status names the ServerSystemStatus enum does not know are dropped without raising
			// the event; the parse is case-sensitive.
			if (!Enum.TryParse(notification.Status, out status))
			{
				if (p_Log.IsDebugEnabled)
					p_Log.Debug($"unknown server status: {status}");
				return;
			}

			// Handler exceptions are logged and swallowed so one subscriber's fault cannot escape
			// into the notification path that called this method.
			try
			{
				handler.Invoke(this, new ServerSystemStatusChangedEventArgs(status));
			}
			catch (Exception ex)
			{
				p_Log.Error("unhandled exception when generating SystemStatusChanged event", ex);
			}
		}

		internal async Task InvokeUpdateAvailable(AppInfo info)
		{
			Action<UpdateAvailable> handler = UpdateAvailable;
			if (handler == null)
				return;

			// slight delay
			await Task.Delay(20).SuppressContextFlow();
			// As with the status event, exceptions from the handler are logged here and never
			// reach the awaiting caller.
			try
			{
				handler(new UpdateAvailable(p_Log["UpdateAvailable"], info));
			}
			catch (Exception ex)
			{
				p_Log.Error("unhandled exception when generating UpdateAvailable event", ex);
			}
		}

		/// <summary>
		/// Releases the module's event handlers. This function is called by Dispose.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// Only event subscribers are released; MessageReceived is left attached, and the
			// stored messages and brokers are not touched.
			if (disposing)
			{
				SystemStatusChanged = null;
				UpdateAvailable = null;
			}
		}

		#endregion

		#region Helper Methods

		/// <summary>
		/// Internal method to query data objects.
		/// </summary>
		/// <param name="class">The data object class name; cannot be null or empty.</param>
		/// <param name="id">The id of a specific data object; if null, query for all data
		/// objects of the class.</param>
		/// <param name="cx">The context.</param>
		/// <returns>The data object query response.</returns>
		/// <exception cref="ArgumentNullException"><i>class</i> is null.</exception>
		/// <exception cref="ArgumentException"><i>class</i> is empty.</exception>
		private async Task<WPOutput<IReadOnlyList<DataObject>>> QueryDataObjectsInternalAsync(string @class, string id, DataObjectContext cx)
		{
			Constraints.NotNullOrEmpty(@class, nameof(@class));

			// are we using the broker?
			if (m_useDataObjectBroker)
			{
				// this will use the cache
				return await m_DataObjectBroker.QueryAsync(@class, id, cx, CancellationToken.None).SuppressContextFlow();
			}

			DataObjectQueryRequest request = new DataObjectQueryRequest
				{
					Queries = new[] { new DataObjectQuery(@class, id, null) },
					PointOfView = cx.PointOfViewString,
				};

			// send the request
			SendResult<DataObjectQueryResponse> result = await Context.Connection.SendAsync<DataObjectQueryResponse>(this, request).SuppressContextFlow();
			if (result.Result)
			{
				DataObjectQueryResult[] resultMap = result.Response.Result;
				if (p_Log.IsDebugEnabled)
					p_Log.Debug("data object query elapsed: " + result.Response.Elapsed);
				IReadOnlyList<DataObject> objects = Empty<DataObject>.Array;
				if (resultMap != null)
				{
					// Exactly one result is expected for a single query; a null array or any other
					// length yields an empty list with a success result.
					if (resultMap.Length == 1)
						objects = resultMap[0].CreateDataObjects(Context, cx);
				}
				return new WPOutput<IReadOnlyList<DataObject>>(objects);
			}
			return new WPOutput<IReadOnlyList<DataObject>>(result.Result);
		}

		#endregion
	}
}
