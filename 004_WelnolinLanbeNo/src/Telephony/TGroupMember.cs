/*
 * Represents one member of a telephony group, with an address, an optional data object and its
 * reference, and a logged-on flag. The setters are internal, so only the library fills these in.
 * LogonAsync and LogoffAsync each build a request that targets this member, send it over the
 * context's connection, and return only the result of the send. Disposing the member also disposes
 * its data object.
 */
using Welnolin.LanbeNo.Connections;
using Welnolin.LanbeNo.DataObjects;
using Welnolin.LanbeNo.Schema;
using Welnolin.LanbeNo.Schema.Telephony;
using System.Threading.Tasks;

namespace Welnolin.LanbeNo.Telephony
{
    public sealed class TGroupMember : WPObject<TGroupPermission>
    {
        /// <summary>
        /// The object type constant.
        /// </summary>
        public const string NAME = "TGroupMember";

        private string m_address;
        private DataObject m_DataObject;
        private DataObjectReference m_DataObjectReference;
        /// <summary>
        /// Changes to LoggedOn are what TGroupMembership watches through PropertyChanged to refresh
        /// its logged-on and logged-off counts, so the property name must stay as it is.
        /// </summary>
        private bool m_loggedOn;

        /// <summary>
        /// Gets the address.
        /// </summary>
        /// <value>The address.</value>
        public string Address
        {
            get { return m_address; }
            internal set { SetPropertyEquatable(ref m_address, value); }
        }

        /// <summary>
        /// Gets the DataObject for this member.
        /// </summary>
        /// <value>The DataObject.</value>
        public DataObject DataObject
        {
            get { return m_DataObject; }
            internal set { SetPropertyDirect(ref m_DataObject, value); }
        }

        /// <summary>
        /// Gets an abstract reference to a DataObject.
        /// </summary>
        /// <value>The DataObject reference., or <c>null</c> if this member has no DataObject.</value>
        public DataObjectReference DataObjectReference
        {
            get { return m_DataObjectReference; }
            internal set { SetPropertyEquatable(ref m_DataObjectReference, value); }
        }

        public bool LoggedOn
        {
            get { return m_loggedOn; }
            internal set { SetPropertyEquatableStruct(ref m_loggedOn, value); }
        }

        public override string ObjectType { get { return NAME; } }

        internal TGroupMember(LogWriter log, WPContext cx) : base(log, cx)
        {
        }

        public async Task<WPResult> LogoffAsync()
        {
            var request = new TGroupLogoffRequest()
            {
                Target = new WPTarget(this),
            };

            // Only sr.Result is returned and the typed response is not read, so callers learn
            // success or failure but nothing else from the server.
            SendResult<TGroupLogoffResponse> sr = await Context.Connection.SendAsync<TGroupLogoffResponse>(this, request).SuppressContextFlow();

            return sr.Result;
        }

        public async Task<WPResult> LogonAsync()
        {
            var request = new TGroupLogonRequest()
            {
                Target = new WPTarget(this),
            };

            SendResult<TGroupLogonResponse> sr = await Context.Connection.SendAsync<TGroupLogonResponse>(this, request).SuppressContextFlow();

            return sr.Result;
        }

        protected override void Dispose(bool disposing)
        {
            // The data object is disposed and cleared before base disposal, and because the field
            // is set to null, a second Dispose call skips this step.
            if (m_DataObject != null)
            {
                ((System.IDisposable)m_DataObject).Dispose();
                m_DataObject = null;
            }

            base.Dispose(disposing);
        }
    }
}
