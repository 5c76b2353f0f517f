/*
 * Keeps a SignalR hub connection through which cache deletions and clears are sent to and received
 * from the hub. ConnectAsync creates the connection with an integer id in its query string, maps
 * each incoming hub message to one of the callbacks given to the constructor, and starts the
 * connection. The Delete and Clear methods pass the current id with each broadcast request. A
 * state-change handler records the connection state and starts a new connection when the state
 * drops from Reconnecting to Disconnected.
 */
using Microsoft.AspNet.SignalR.Client;
using System;
using System.Threading.Tasks;

namespace TWebApi
{
    public class CacheClientHub : IDisposable
    {
        private Action<int, uint> _onDeleteUInt { get; set; }
        private Action<int, ulong> _onDeleteULong { get; set; }
        private Action<int, byte[]> _onDeleteByteArray { get; set; }
        private Action<int, uint> _onDeleteObject { get; set; }
        private Action<int> _onClear { get; set; }

        private HubConnection _conn;
        private IHubProxy _proxy;
        private string _hubName;
        private string _url;

        private ConnectionState _status = ConnectionState.Disconnected;
        private int _myRandId;
        private bool disposedValue;

        public CacheClientHub(string hubName, string url,
            Action<int, uint> onDeleteUInt,
            Action<int, ulong> onDeleteULong,
            Action<int, byte[]> onDeleteByteArray,
            Action<int, uint> onDeleteObject,
            Action<int> onClear)
        {
            _hubName = hubName;
            _url = url;

            _onDeleteUInt = onDeleteUInt;
            _onDeleteULong = onDeleteULong;
            _onDeleteByteArray = onDeleteByteArray;
            _onDeleteObject = onDeleteObject;
            _onClear = onClear;
        }
        public async Task ConnectAsync()
        {
            // Only Connecting and Reconnecting block a new attempt, so a call made while Connected
            // or Disconnected builds a fresh connection and proxy.
            if (_status != ConnectionState.Connecting && _status != ConnectionState.Reconnecting)
            {
                try
                {
                    // This id goes out in the query string and is also the first argument of every
                    // broadcast; a later "Connected" message from the hub replaces it through
                    // RandId.
                    _myRandId = ValtaRia.TRandom.GetInt(int.MinValue, int.MaxValue);
                    _conn = new HubConnection(_url, "MyRandId=" + _myRandId);
                    _conn.StateChanged += _conn_StateChangedHandler;
                    this._proxy = _conn.CreateHubProxy(this._hubName);
                    this._proxy.On<int, uint>("OnDeleteUInt", (int cacheKey, uint id) => _onDeleteUInt(cacheKey, id));
                    this._proxy.On<int, ulong>("OnDeleteULong", (int cacheKey, ulong id) => _onDeleteULong(cacheKey, id));
                    this._proxy.On<int, byte[]>("OnDeleteByteArray", (int cacheKey, byte[] id) => _onDeleteByteArray(cacheKey, id));
                    this._proxy.On<int, uint>("OnDeleteObject", (int objectIndex, uint id) => _onDeleteObject(objectIndex, id));
                    this._proxy.On<int>("OnClear", (int cacheKey) => _onClear(cacheKey));
                    this._proxy.On<int>("Connected", (int id) => RandId(id));
                    await _conn.Start();
                }
                catch
                {
                    // Any failure while building or starting waits one second and retries by
                    // recursion, so the returned task does not complete until a start succeeds.
                    await Task.Delay(1000);
                    await ConnectAsync();
                }
            }
        }
        public void RandId(int randId)
        {
            _myRandId = randId;
        }
        /// <summary>
        /// Each send method swallows every exception, including the one thrown when _proxy is still
        /// null before ConnectAsync has run, so a failed broadcast is silent to the caller.
        /// </summary>
        public async Task DeleteUInt(int cacheKey, uint id)
        {
            try { await _proxy.Invoke("BroadcastDeleteUInt", _myRandId, cacheKey, id); }
            catch { }
        }
        public async Task DeleteULong(int cacheKey, ulong id)
        {
            try { await _proxy.Invoke("BroadcastDeleteULong", _myRandId, cacheKey, id); }
            catch { }
        }
        public async Task DeleteByteArray(int cacheKey, byte[] arr)
        {
            try { await _proxy.Invoke("BroadcastDeleteByteArray", _myRandId, cacheKey, arr); }
            catch { }
        }
        public async Task DeleteObject(int objectIndex, uint id)
        {
            try { await _proxy.Invoke("BroadcastDeleteObject", _myRandId, objectIndex, id); }
            catch { }
        }
        public async Task Clear(int cacheKey)
        {
            try { await _proxy.Invoke("BroadcastClear", _myRandId, cacheKey); }
            catch { }
        }
        public void Stop()
        {
            if (_conn != null)
            {
                _conn.Stop();
            }
        }
        /// <summary>
        /// A reconnect only follows a Reconnecting to Disconnected transition, so reaching
        /// Disconnected straight from Connected, as after Stop, leaves the connection closed.
        /// </summary>
        private async Task _conn_StateChanged(StateChange obj)
        {
            _status = obj.NewState;
            if (this._status == ConnectionState.Disconnected && obj.OldState == ConnectionState.Reconnecting)
            {
                await ConnectAsync();
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// disposedValue makes repeated Dispose calls do nothing after the first.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    this.Stop();
                }
                disposedValue = true;
            }
        }
        /// <summary>
        /// Adapter with the event's void signature that forwards to the awaitable handler.
        /// </summary>
        private async void _conn_StateChangedHandler(StateChange obj)
        {
            await _conn_StateChanged(obj);
        }
    }
}
