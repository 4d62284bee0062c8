/*
 * Keeps the list of planned calls on the server as config data objects: each chunk is stored as
 * JSON under a key with a numbered suffix, and one index object lists every chunk's key and
 * sequence number. LoadAsync reads the index and then each chunk it names, merges them into the
 * in-memory ChunkedList, and hooks each call's PropertyChanged. After that, a change to
 * CallsMadeCount saves the chunk that holds the call. RegisterPhonenumbersToCallAsync adds calls
 * and writes every chunk, DeleteAsync removes one call and rewrites or deletes its chunk, and
 * ClearAsync deletes every stored object and then loads again. Most server methods throw when
 * there is no active client context.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Welnolin;
using Welnolin.LanbeNo;
using Welnolin.LanbeNo.DataObjects;
using Welnolin.LanbeNo.DataObjects.Classes;
using Newtonsoft.Json;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Helpers;

namespace LanbeNo.Ui.Services
{
    public sealed class PlannedCallService<TParent> : ServiceBase<TParent>, IPlannedCallsService where TParent : class
    {
        /// <summary>
        /// Prefix of every chunk's key; SaveAllChunks adds "_N", where N is the chunk's position or
        /// the next free number.
        /// </summary>
        private const string PlannedCallsListConfigKey = "wp_planned_calls_chunk";
        /// <summary>
        /// Key of the index object, which holds a JSON array of ChunkMeta for the chunks that are
        /// stored.
        /// </summary>
        private const string PlannedCallChunksMetaDataKey = "wp_planned_calls_chunks_config";
        /// <summary>
        /// Guards reads of the list and additions to it in PlannedCalls, TotalCallCount,
        /// RegisterPhonenumbersToCallAsync and Clear; no server call is made while it is held.
        /// </summary>
        private readonly object LOCK_OBJECT = new object();
        
        public event EventHandler CallsLoaded;
        
        private string _importedFile;
        private string _importedWhen;

        /// <summary>
        /// LoadAsync returns false without loading when this refuses access, and otherwise disposes
        /// the handler it gets in a finally block.
        /// </summary>
        private readonly WpBarrier LoadBarrier = new WpBarrier();
        
        /// <summary>
        /// Single in-memory list that every load, registration, save and delete reads or changes.
        /// </summary>
        private readonly ChunkedList _plannedCalls;

        public PlannedCallService() : base(Platform.Current.GetLogWriter("ContentService")["PlannedCalls"])
        {
            _plannedCalls = new ChunkedList();
        }

        protected override void OnStarting()
        {
            // The setting defaults to false; when it is off, the service does not report its state
            // change.
            Enabled = LanbeNoSettings.GetSetting("Content", "EnableSuppportForPlannedCalls", false);
            if (!Enabled)
                return;

            ClientService.ClientContext.SetServiceStateChanged(this);
        }

        protected override void OnStopping()
        {
            ClientService.ClientContext.SetServiceStateChanged(this);
        }

        
        public string ImportedFile
        {
            get => _importedFile;
            private set
            {
                // The comparison ignores case, so a new value that differs only in letter case
                // raises no PropertyChanged.
                if (string.Equals(value, _importedFile, StringComparison.InvariantCultureIgnoreCase))
                {
                    return;
                }

                _importedFile = value;
                OnPropertyChanged(nameof(ImportedFile));
            }
        }

        public string ImportedWhen
        {
            get => _importedWhen;
            private set
            {
                if (string.Equals(value, _importedWhen, StringComparison.InvariantCultureIgnoreCase))
                {
                    return;
                }

                _importedWhen = value;
                OnPropertyChanged(nameof(ImportedWhen));
            }
        }

        public IReadOnlyList<IPlannedCall> PlannedCalls
        {
            get
            {
                lock (LOCK_OBJECT)
                {
                    var pc = _plannedCalls;

                    // Returns at most the first 50 calls in chunk order, as an array copy; for
                    // example, with 120 calls only the first chunk's 50 are returned.
                    var list = pc.Take(50).ToArray();

                    return list;
                }
            }
        }
        
        /// <summary>
        /// Gets the total number of calls.
        /// </summary>
        public int TotalCallCount
        {
            get
            {
                lock (LOCK_OBJECT)
                {
                    // Count() walks the flattened copy made by the enumerator, so the cost grows
                    // with the number of calls.
                    return _plannedCalls.Count();
                }

            }
        }

        /// <summary>
        /// Clears all planned calls.
        /// </summary>
        /// <returns></returns>
        public async Task<bool> ClearAsync()
        {
            // The missing-context check runs before any delete, so without a context nothing on
            // the server is touched.
            var context = ClientService.ClientContext.Context ?? throw new InvalidOperationException("Did not have any active WPContext when calling SaveAsync for planned call service..");

            ExtensionMethods2.Info(Log, "Removing all planned call chunks.");

            // remove chunks,  
            foreach (var chunk in _plannedCalls.Chunks)
            {
                if (chunk == null)
                    continue;

                foreach (var c in chunk.Items)
                {
                    if (c == null)
                        continue;

                    c.PropertyChanged -= Call_PropertyChanged;
                }
                
                var dataObjectRef = context.Core.CreateDataObjectReference("config", chunk.Meta.ChunkKey);
                var result = await context.Core.QueryDataObjectAsync(dataObjectRef);
                
                if (result.Result)
                { 
                    var deleteResult = await result.Value.AsConfig().DeleteAsync();   
                    if (deleteResult)
                    {
                        ExtensionMethods2.Info(Log,"Removed chunk: " + chunk.Meta.ChunkKey);
                    }
                    else
                    {
                        ExtensionMethods2.Warn(Log, $"Unable to remove chunk: {chunk.Meta.ChunkKey}, [{deleteResult.Code}] :{deleteResult.DetailedText}]");
                    }
                }
                else
                {
                    ExtensionMethods2.Warn(Log, $"Unable to find dataObject chunk for: {chunk.Meta.ChunkKey}, [{result.Result.Code}] : {result.Result.DetailedText}");
                }
            }


            // The index object is deleted after the chunks, with its failures also only logged.
            var dataObjectRef1 = context.Core.CreateDataObjectReference("config", PlannedCallChunksMetaDataKey);
            var r = await context.Core.QueryDataObjectAsync(dataObjectRef1);
            
            if (r.Result)
            { 
                var res = await r.Value.AsConfig().DeleteAsync();   
                if (res)
                {
                    ExtensionMethods2.Info(Log,$"Removed chunks meta object: {PlannedCallChunksMetaDataKey}");
                }
                else
                {
                    ExtensionMethods2.Warn(Log, $"Unable to remove chunks meta object: {PlannedCallChunksMetaDataKey}, [{res.Code}] :{res.DetailedText}]");
                }
            }
            else
            {
                ExtensionMethods2.Warn(Log, $"Unable to find chunks meta object: {PlannedCallChunksMetaDataKey}, [{r.Result.Code}] : {r.Result.DetailedText}");
            }

            // The in-memory list is cleared whatever the server deletes returned, and the result
            // is that of the reload that follows.
            _plannedCalls.Clear();

            return await LoadAsync().ConfigureAwait(true);
        }

        public async Task<bool> RegisterPhonenumbersToCallAsync(IEnumerable<IPlannedCall> callsToRegister)
        {
            lock (LOCK_OBJECT)
            {
                // A call that is not a PlannedCall throws InvalidCastException in the cast below.
                // Removing the handler before adding it leaves exactly one subscription, even for
                // a call that was registered before.
                foreach (var call in callsToRegister)
                {
                    _plannedCalls.Add((PlannedCall) call);
                    call.PropertyChanged -= Call_PropertyChanged;
                    call.PropertyChanged += Call_PropertyChanged;
                }

            }

            // The save runs outside the lock; CallsLoaded is raised whether or not it succeeded.
            var success = await SaveAllChunks();
            
            CallsLoaded?.Invoke(this, EventArgs.Empty);

            return success;
        }

        /// <summary>
        /// event triggered when calls are marked as being made.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Call_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender == null || e == null)
                return;

            if (!(sender is IPlannedCall call))
                return;

            // Only a change to CallsMadeCount starts a save; other property changes are ignored.
            if (e.PropertyName == nameof(IPlannedCall.CallsMadeCount))
            {
                // The save is started without being awaited, so the handler returns at once.
                SaveModifiedCallInfo(call).Forget();
            }
        }




        /// <summary>
        /// persist any changes to the calls made count on the plannedcallchunk
        /// </summary>
        /// <param name="plannedCall"></param>
        /// <returns></returns>
        public async Task<bool> SaveModifiedCallInfo(IPlannedCall plannedCall)
        {
            // The call must already be in a chunk that has a key, which chunks get only from
            // SaveAllChunks or from a load.
            var existingChunkInfo = _plannedCalls.FindChunkFor(plannedCall);

            if (string.IsNullOrEmpty(existingChunkInfo.Meta.ChunkKey))
            {
                throw new InvalidOperationException("Unable to call save changes for chunkinfo instance without a chunkKey");
            }

            return await SaveUpdatedChunkInfo(existingChunkInfo);
        }

        /// <summary>
        /// update a chunk instance, should not be a new piece of chunk instance.
        /// </summary>
        /// <param name="chunk"></param>
        /// <returns>true if update from from server as expected, otherwise false</returns>
        /// <exception cref="InvalidOperationException"></exception>
        public async Task<bool> SaveUpdatedChunkInfo(ChunkInfo chunk)
        {
            var context = ClientService.ClientContext.Context;
            if (context == null)
                throw new InvalidOperationException("Did not have any active WPContext when calling SaveUpdatedInfo for planned call service..");

            // The chunk's stored object is looked up by its key; if the lookup fails, the method
            // logs the error and returns false.
            var dataObjectRef = context.Core.CreateDataObjectReference("config", chunk.Meta.ChunkKey);
            var result = await context.Core.QueryDataObjectAsync(dataObjectRef);

            if (result.Result)
            {
                var actualChunkDO = result.Value.AsConfig();
                // In the emptied-chunk branch the stored object is deleted and the method returns
                // false, even when the delete succeeds.
                if (chunk.Items.Count == 0)
                {
                    ExtensionMethods2.Verbose(Log, "Removing ConfigDataObject for chunk: '" + actualChunkDO.Key + "' since it does not contain any more planned calls.");

                    var deleteResult = await actualChunkDO.DeleteAsync();
                    if (deleteResult)
                    {
                        ExtensionMethods2.Verbose(Log, "Successfully deleted ConfigDataObject for chunk: '" + actualChunkDO.Key + "'");
                        // SaveUpdatedMetaData leaves this emptied group out of the index, though
                        // it stays in the in-memory list.
                        await SaveUpdatedMetaData();
                    }
                    else
                    {
                        ExtensionMethods2.Error(Log, $"Failed to delete ConfigDataObject for chunk: '{actualChunkDO.Key}', {deleteResult.Code} : '{deleteResult.DetailedText}'");
                    }
                }
                else
                {
                    // The number is raised before serializing, so the stored copy carries the
                    // newer number and replaces the in-memory chunk through AddOrUpdate on the
                    // next load. For example, in-memory 3 is saved as 4, and 4 > 3 replaces it.
                    // The number stays raised even if the update fails.
                    chunk.Meta.SequenceNumber++;

                    // The whole ChunkInfo is written, its Meta and all its Items, replacing the
                    // object's previous value.
                    var oNew = JsonConvert.SerializeObject(chunk, Formatting.None);
                    actualChunkDO.Value = oNew;

                    var updateResult = (await actualChunkDO.UpdateAsync().ConfigureAwait(true));
                    if (updateResult)
                    {
                        ExtensionMethods2.Verbose(Log,"Successfully updated ConfigDataObject for: '" + actualChunkDO.Key + "'");
                        return true;
                    }

                    ExtensionMethods2.Error(Log, $"Failed to update ConfigDataObject for key: '{actualChunkDO.Key}', {updateResult.Code} : '{updateResult.DetailedText}'");
                }
            }
            else
            {
                ExtensionMethods2.Error(Log, $"Failed to find ConfigDataObject for key: '{chunk.Meta.ChunkKey}', {result.Result.Code} : '{result.Result.DetailedText}'");
            }

            return false;
        }

        /// <summary>
        /// updated the metadata config object for the chunks
        /// </summary>
        /// <returns></returns>
        private async Task<bool> SaveUpdatedMetaData()
        {
            var context = ClientService.ClientContext.Context ?? throw new InvalidOperationException("Did not have any active WPContext when calling SaveUpdatedInfo for planned call service..");
            var metas = new List<ChunkMeta>();

            foreach (var chunk in _plannedCalls.Chunks)
            {
                // A group emptied by a delete is left out, as its object is deleted.
                if (chunk.Items.Count == 0)
                    continue;

                // Each index save raises the sequence number of every non-empty chunk in memory.
                // The ChunkMeta objects are added as they are, so the chunks themselves carry the
                // raised numbers.
                chunk.Meta.SequenceNumber++;
                metas.Add(chunk.Meta);
            }

            // If the query fails or throws, this stays null, and a new index object is created
            // under the same key below.
            ConfigDataObject actualMetaDO = null;
            try
            {
                var dataObjectRef = context.Core.CreateDataObjectReference("config", PlannedCallChunksMetaDataKey);
                var result = await context.Core.QueryDataObjectAsync(dataObjectRef);
                if (result.Result)
                {
                    if (result.Value != null)
                        actualMetaDO = result.Value.AsConfig();
                }
                else
                {
                    ExtensionMethods2.Warn(Log, $"Failed to query chunks meta data : {result.Result.Code} : [{result.Result.DetailedText}]");
                }
            }
            catch (Exception ex)
            {
                ExtensionMethods2.Error(Log, "Error querying chunks metadata object config", ex);
            }
            try
            {
                if (actualMetaDO == null)
                {
                    ExtensionMethods2.Info(Log, "Creating new chunks meta data object");
                    var configDataObject = context.Core.CreateDataObjectInstance("config");
                    actualMetaDO = configDataObject.AsConfig();
                    actualMetaDO.Key = PlannedCallChunksMetaDataKey;
                }

                // The index is stored as a JSON array of ChunkMeta, one per non-empty chunk.
                actualMetaDO.Value = JsonConvert.SerializeObject(metas, Formatting.None);
                var updateResult = (await actualMetaDO.UpdateAsync().ConfigureAwait(true));
                if (updateResult)
                {
                    ExtensionMethods2.Info(Log, $"Meta data for {metas.Count} chunks was saved to server.");
                    return true;
                }

                ExtensionMethods2.Error(Log, $"Failed to save current chunks meta data server: [{updateResult.Code}] : '{updateResult.DetailedText}'");
            }
            catch (Exception ex)
            {
                ExtensionMethods2.Error(Log, "Error updating chunks metadata object config", ex);
            }

            return false;
        }

        /// <summary>
        /// save all the chunks currently within the list.
        /// </summary>
        /// <returns>returns true if successful, otherwise false</returns>
        private async Task<bool> SaveAllChunks()
        {
            var context = ClientService.ClientContext.Context ?? throw new InvalidOperationException("Did not have any active WPContext when calling SaveAsync for planned call service..");
            ExtensionMethods2.Info(Log, "Saving planned call information to server");
            var chunksToSave = new List<ChunkInfo>();
            // Starts at -1 so the first group gets suffix "_0"; the suffix is the group's
            // position, or the next free number when another group already uses that key, and
            // groups that already have keys keep them.
            var chunkNo = -1;
            foreach (var chunk in _plannedCalls.Chunks)
            {
                chunkNo++;
                if (string.IsNullOrEmpty(chunk.Meta.ChunkKey))
                {
                    // Example: at position 1, if another chunk already uses "_1", the loop tries
                    // "_2", then "_3", and so on until no chunk uses the key.
                    var newKey = PlannedCallsListConfigKey + $"_{chunkNo}";
                    for (var n = chunkNo; _plannedCalls.Chunks.Any(c => string.Equals(c.Meta.ChunkKey, newKey, StringComparison.InvariantCultureIgnoreCase)); n++)
                        newKey = PlannedCallsListConfigKey + $"_{n + 1}";
                    chunk.Meta.ChunkKey = newKey;    
                }

                // A group emptied by a delete stays deleted, as the index leaves it out.
                if (chunk.Items.Count > 0)
                    chunksToSave.Add(chunk);
            }

            try
            {
                // The index is written before the groups; any failure makes the result false.
                var success = await SaveUpdatedMetaData();

                // The index save has just raised each chunk's sequence number, so the chunk JSON
                // written below carries the same numbers as the index.
                foreach (var chunk in chunksToSave)
                {
                    ConfigDataObject actualChunkDO = null;
                    
                    var dataObjectRef = context.Core.CreateDataObjectReference("config", chunk.Meta.ChunkKey);
                    var result = await context.Core.QueryDataObjectAsync(dataObjectRef);
                    
                    if (result.Result)
                    {
                        if (result.Value != null)
                            actualChunkDO = result.Value.AsConfig();
                    }
                    else
                    {
                        ExtensionMethods2.Warn(Log,  $"Query config data object for chunk: '{chunk.Meta.ChunkKey}' failed with errorCode: '{result.Result.Code}' : '{result.Result.DetailedText}'");
                    }

                    // A failed or empty query leads to a new object being created under the
                    // chunk's key, rather than the chunk being skipped.
                    if (actualChunkDO == null)
                    {
                        var configDataObject = context.Core.CreateDataObjectInstance("config");
                        actualChunkDO = configDataObject.AsConfig();
                        actualChunkDO.Key = chunk.Meta.ChunkKey;
                    }

                    var allCalls = JsonConvert.SerializeObject(chunk, Formatting.None);
                    actualChunkDO.Value = allCalls;

                    var updateResult = (await actualChunkDO.UpdateAsync().ConfigureAwait(true));
                    if (updateResult)
                    {
                        ExtensionMethods2.Info(Log, $"Chunk: '{actualChunkDO.Key}' containing {chunk.Items.Count()} items, was successfully saved.");
                    }
                    else
                    {
                        ExtensionMethods2.Error(Log, $"Failed to create ConfigDataObject for chunk: '{actualChunkDO.Key}', {updateResult.Code} : '{updateResult.DetailedText}'");
                        // A failed chunk update does not stop the loop, so the remaining chunks
                        // are still written.
                        success = false;
                    }

                    actualChunkDO = null;
                }

                // True only when the index and every group update succeeded.
                return success;
            }
            catch (Exception ex)
            {
                // An exception gives false; the index and any chunks written before it stay on the
                // server.
                ExtensionMethods2.Error(Log, "Error when saving config-data-object", ex);
            }

            return false;
        }

        /// <summary>
        /// loaded all planned calls
        /// </summary>
        /// <returns></returns>
        public async Task<bool> LoadAsync()
        {
            // The context is checked before the barrier, so a missing context throws without
            // taking a barrier handler.
            var context = ClientService.ClientContext.Context ?? throw new InvalidOperationException("Did not have any active WPContext when calling SaveAsync for planned call service..");
            if (LoadBarrier.IsAllowedAccess() == false)
                return false;

            var barrierReference = LoadBarrier.GetResetHandler();
            try
            {
                var stopWatch = new Stopwatch();
                stopWatch.Start();

                if (Log.IsVerboseEnabled) ExtensionMethods2.Verbose(Log, "Loading planned calls..");

                try
                {
                    var dataObjectRef = context.Core.CreateDataObjectReference("config", PlannedCallChunksMetaDataKey);
                    var metaDataResult = await context.Core.QueryDataObjectAsync(dataObjectRef);

                    if (metaDataResult.Result)
                    {
                        // A successful query that reports WPRecordNotFound means no index is
                        // stored, so the in-memory list is emptied.
                        if (metaDataResult.Result.Code == ErrorCode.WPRecordNotFound)
                        {
                            _plannedCalls.Clear();
                        }
                        else
                        {
                            var metaConfigObject = metaDataResult.Value.AsConfig();
                            // If the index value yields no list, the exception reaches the outer
                            // catch, which empties the list.
                            var chunkKeys = JsonConvert.DeserializeObject<List<ChunkMeta>>(metaConfigObject.Value);
                            ExtensionMethods2.Info(Log,$"MetaDataConfigObject contain: {chunkKeys.Count} chunk keys");
                            // The list is not cleared first, so chunks already in memory stay
                            // unless a loaded chunk with the same key has a higher sequence
                            // number.
                            foreach (var chunkToLoad in chunkKeys)
                            {
                                var itemDataRef = context.Core.CreateDataObjectReference("config", chunkToLoad.ChunkKey);
                                var itemResult = await context.Core.QueryDataObjectAsync(itemDataRef);

                                if (itemResult.Result)
                                {
                                    var victimConfigObject = itemResult.Value.AsConfig();
                                    try
                                    {
                                        // With TypeNameHandling.None, type names in the JSON are
                                        // not used to pick the types to create.
                                        var jsonSerializerSettings = new JsonSerializerSettings {TypeNameHandling = TypeNameHandling.None};
                                        var chunkInfo = JsonConvert.DeserializeObject<ChunkInfo>(victimConfigObject.Value, jsonSerializerSettings);
                                        // A chunk that fails to deserialize is logged and skipped,
                                        // and the other chunks still load.
                                        _plannedCalls.AddOrUpdate(chunkInfo);
                                    }
                                    catch (Exception ex)
                                    {
                                        ExtensionMethods2.Error(Log, $"Failed to deserialize object for call list chunk: [{chunkToLoad.ChunkKey}]", ex);
                                    }
                                }
                                else
                                {
                                    ExtensionMethods2.Error(Log, $"Unable to find chunk : [{chunkToLoad.ChunkKey}] , [{itemResult.Result.Code}] : {itemResult.Result.DetailedText}");
                                }
                            }

                            // make sure that we hook into the property changed for each of the calls made, this will ensure that
                            // the chunk is updated when calls has been made..
                            foreach (var chunkInfo in _plannedCalls.Chunks)
                            {
                                foreach (var call in chunkInfo.Items)
                                {
                                    if (call == null)
                                        continue;

                                    call.PropertyChanged -= Call_PropertyChanged;
                                    call.PropertyChanged += Call_PropertyChanged;
                                }
                            }
                        }
                    }
                    else
                    {
                        ExtensionMethods2.Error(Log, $"Query config meta data object failed with errorCode: '{metaDataResult.Result.Code}' : '{metaDataResult.Result.DetailedText}'");
                        // A failed index query also empties the list, so callers see no calls
                        // rather than a partial set.
                        _plannedCalls.Clear();
                    }
                }
                catch (Exception ex)
                {
                    ExtensionMethods2.Error(Log, "Failed to load data object async", ex);
                    _plannedCalls.Clear();
                }

                stopWatch.Stop();

                // CallsLoaded is raised and true is returned after every load that passes the
                // barrier, including ones that failed and emptied the list.
                CallsLoaded?.Invoke(this, EventArgs.Empty);

                // TotalCallCount takes the lock on its own; none is held here.
                var totalCalls = TotalCallCount;
                if (totalCalls == 0)
                {
                    ExtensionMethods2.Warn(Log,"Not a single planned call returned.");
                }
                else
                {
                    ExtensionMethods2.Info(Log, $"{totalCalls} planned calls has been loaded in {stopWatch.ElapsedMilliseconds} ms.");
                }

                return true;
            }
            finally
            {
                // The barrier handler is released even when something in the load throws.
                barrierReference?.Dispose();
            }

        }

        /// <summary>
        /// Deletes a call
        /// </summary>
        /// <param name="target"></param>
        /// <returns></returns>
        public async Task<bool> DeleteAsync(IPlannedCall target)
        {
            // A target that is not a PlannedCall is not searched for, and the method returns
            // false.
            if (!(target is PlannedCall call))
                return false;

            // The call is found by ObjectId, and it must be in a chunk that already has a key.
            var chunk = _plannedCalls.FindChunkFor(call);
            if (string.IsNullOrEmpty(chunk.Meta.ChunkKey))
            {
                throw new InvalidOperationException("Unable to call delete async for chunkinfo instance without a key");
            }

            chunk.Items.Remove(call);

            var deleteChunk = chunk.Items.Count == 0;
            // A chunk that still holds calls is saved in place, and that save's result is
            // returned.
            if (deleteChunk == false)
                return await SaveUpdatedChunkInfo(chunk);

            var context = ClientService.ClientContext.Context ?? throw new InvalidOperationException("Did not have any active WPContext when calling SaveUpdatedInfo for planned call service..");
            // All config objects are queried and scanned for the index key and the emptied chunk's
            // key.
            var result = await context.Core.QueryDataObjectsAsync<ConfigDataObject>().ConfigureAwait(true);
            
            if (result.Result)
            {
                var configObjects = result.Value;
                var deletedFromMeta = false;
                var chunkDeleted = false;
                foreach (var configObject in configObjects)
                {
                    // Always true here, since a non-empty chunk returned above.
                    if (deleteChunk)
                    {
                        // The index object is rewritten without the emptied group, not deleted,
                        // and both results are ignored.
                        if (deletedFromMeta == false && string.Equals(PlannedCallChunksMetaDataKey, configObject.Key, StringComparison.InvariantCultureIgnoreCase))
                        {
                            var removeMetaResult = await SaveUpdatedMetaData();
                            deletedFromMeta = true;
                        }
                        
                        if (string.Equals(chunk.Meta.ChunkKey, configObject.Key, StringComparison.InvariantCultureIgnoreCase))
                        {
                            var removeChunkResult = await configObject.DeleteAsync();
                            chunkDeleted = true;
                        }

                        // The scan stops once both the index and the chunk object have been
                        // handled.
                        if (chunkDeleted && deletedFromMeta)
                            break;
                    }
                }
            }

            // True whether or not the query, the index rewrite or the delete succeeded.
            return true;
        }

        /// <summary>
        /// called when logging off..
        /// </summary>
        public override void Clear()
        {
            try
            {
                // The calls are copied under the lock and disposed outside it. They stay in the
                // list and stay hooked to the handler.
                List<IPlannedCall> callsToDispose = null;
                lock (LOCK_OBJECT)
                {
                    if (_plannedCalls.Any())
                    {
                        callsToDispose = new List<IPlannedCall>(_plannedCalls);
                    }
                }

                if (callsToDispose != null && callsToDispose.Any())
                {
                    foreach (var plannedCall in callsToDispose)
                        plannedCall.Dispose();
                }
            }
            catch (Exception e)
            {
                // Any exception while disposing is logged and not rethrown, so logging off goes
                // on.
                ExtensionMethods2.Error(Log, "Failed to clear planned calls during logoff", e);
            }
        }

        private bool _disposed;
        protected override void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                // Setting CallsLoaded to null drops every subscriber.
                CallsLoaded = null;

                Clear();
            }

            // Only Dispose(true) sets the flag, so after Dispose(false) a later Dispose(true)
            // still runs the cleanup.
            _disposed = disposing;

            base.Dispose(disposing);
        }
    }
}
