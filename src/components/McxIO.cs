using VSINTERFACESLib;

namespace Mathcad.Components {
	/// <summary>
	/// Holds the data of a component input or output queue.
	/// </summary>
	class McxIO {
		#region Data members  ===============================================
		/// <summary>
		/// The queued data.
		/// </summary>
        protected IVSDataType data = null;
        #endregion

        #region Methods (public)  ===========================================
        /// <summary>
        /// Cleared first so an empty source leaves this empty. A queued value is cloned, not
        /// shared.
        /// </summary>
        protected virtual void CopyOf(McxIO io) {
            data = null;
            if (io.IsValid) {
                data = io.data.Clone();
            }
        }

		/// <summary>
		/// Gets or sets the queued data.
		/// </summary>
        public IVSDataType Data {
            get { return data; }
            set { data = value; }
		}

		/// <summary>
		/// Gets a value indicating whether data is queued.
		/// </summary>
		public bool IsValid {
            get { return data != null; }
		}
		#endregion
	}

    /// <summary>
    /// Input queue of a component.
    /// </summary>
    class McxInput : McxIO, IVSQueueInput
    {
        protected void Set(McxInput input) {
            CopyOf(input);
        }

        /// <summary>
        /// Returning normally means ready. S_FALSE means nothing is queued.
        /// </summary>
        public void IsReady() {
            if (!IsValid) {
                throw HRESULT.S_FALSE;
            }
        }

        /// <summary>
        /// Takes the queued data out of the queue.
        /// </summary>
        /// <returns>The queued data.</returns>
        public IVSDataType Recv()
        {
            // Each value can be received only once. Afterwards IsReady reports not ready.
            IVSDataType rc = Data;
            Data = null;
            return rc;
        }
    }

    class McxOutput : McxIO, IVSQueueOutput
    {
        protected void Set(McxOutput output) {
            CopyOf(output);
        }

        /// <summary>
        /// Puts data into the queue.
        /// </summary>
        /// <param name="lppVSData">The data to queue.</param>
        public void Send(IVSDataType lppVSData)
        {
            // Overwrites any value not yet read.
            data = lppVSData;
        }
        public void IsReady()
        {
            // Ready only while empty, so after one Send it reports S_FALSE until the data is
            // cleared.
            if (IsValid) {
                throw HRESULT.S_FALSE;
            }
        }
    }
}
