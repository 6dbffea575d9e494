using System;
using System.Runtime.InteropServices;
using VSINTERFACESLib;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Mathcad.Automation;

namespace Mathcad.Components
{
    /// <summary>
    /// IMcxComponent - inheriting from IVSItemContainerExec - contains all
    /// methods required to debug and execute a component asynchronously.
    /// </summary>
    [ComVisible(true)]
    [Guid("2DFC26CE-3695-4d87-8625-B5261A6CE9E8")]
    [ProgId("Mathcad.McxComponent")]
    public class McxComponent : IMcxComponent, IVSItemContainerExec
    {
        private IVSObjectExec2 executive;
        private Exception lastError;
        private bool running;
        private int key;

        /// <summary>
        /// Read once, when the type is first used, so a registry change only takes effect in a new
        /// process. The value is true when the setting is missing or unreadable.
        /// </summary>
        private static readonly bool MultiThreaded = ThreadsPerDocument > 0;

        /// <summary>
        /// Looks under the machine key first, then the user key, whose path has no Default level.
        /// Any failure yields 1.
        /// </summary>
        private static int ThreadsPerDocument
        {
            get {
                try {
                    RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Selnozo\Mathcad 14\Default\AppSettings");
                    if (rk == null) {
                        rk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Selnozo\Mathcad 14\AppSettings");
                    }
                    // If neither key exists, rk is null and this throws; the catch below turns
                    // that into 1.
                    Object o = rk.GetValue("ThreadsPerDoc");
                    if (o == null) {
                        return 1;
                    }
                    // A value that is not a DWORD fails this cast and also yields 1.
                    return (int)o;
                } catch (Exception) {
                    return 1;
                }
            }
        }

        /// <summary>
        /// Gets or sets the origin.
        /// </summary>
        /// <value>The origin.</value>
        public Object Origin
        {
            get {
                return Exports.GetProperty(executive, "Origin");
            }
            set {
                Exports.SetProperty(executive, "Origin", value);
            }
        }

        /// <summary>
        /// Gets or sets the Current Working Directory.
        /// </summary>
        /// <value>CWD.</value>
        public Object CWD
        {
            get {
                return Exports.GetProperty(executive, "CWD");
            }
            set {
                Exports.SetProperty(executive, "CWD", value);
            }
        }

        /// <summary>
        /// Gets the executive.
        /// </summary>
        /// <value>The executive.</value>
        public IVSObjectExec2 Executive {
            get { return executive; }
        }

        /// <summary>
        /// Gets the last error.
        /// </summary>
        /// <value>The last error.</value>
        public Exception LastError {
            get { return lastError; }
        }

        /// <summary>
        /// Fix the Vectorize problem of multiple inputs.
        /// </summary>
        /// <param name="inputs">The inputs.</param>
        /// <param name="nInputs">The n inputs.</param>
        /// <param name="nOutputs">The n outputs.</param>
        /// <returns>
        /// <see langword="true"/> if number of arguments changed.
        /// </returns>
        private bool FixInputs(ref Object[] inputs, ref UInt32 nInputs, ref UInt32 nOutputs)
        {
            // Three cases are handled. Anything else is rejected below.
            if (inputs.Length == nInputs) {
                return false;
            }

            // A single row vector whose column count equals the port count is split into one input
            // per column. For example, 3 ports and one 1x3 matrix give three inputs. The port
            // count is unchanged, so this returns false.
            if (nInputs > 1 && inputs.Length == 1) {
                IMatrixValue m = inputs[0] as IMatrixValue;
                if (m != null && m.Cols == nInputs) {
                    inputs = new Object[nInputs];
                    for (uint i = 0; i < nInputs; i++) {
                        inputs[i] = m.GetElement(0, (int)i);
                    }
                    return false;
                }
            }

            // A one-port component given several arguments is widened to that many ports. Eval
            // restores the original count afterwards.
            if (nInputs == 1 && inputs.Length > 1) {
                nInputs = (UInt32)inputs.Length;
                executive.SetNumPorts(nInputs, nOutputs, false);
                return true;
            }


            throw new Exception("Wrong number of Arguments");
        }


        /// <summary>
        /// minputs must already hold nInputs slots, and inputs at least nInputs entries. FixInputs
        /// has ensured the latter.
        /// </summary>
        private void CreateInputQueue(UInt32 nInputs, ref McxInput[] minputs, 
            Object[] inputs, Mcd.UnitSystem unitSystem)
        {
            for (uint i = 0; i < nInputs; i++) {
                minputs[i] = new McxInput();
                minputs[i].Data = VSValueFactory.AutomationToVSData(inputs[i], unitSystem);
                executive.SetInput(i, minputs[i]);
            }
        }

        private void CreateOutputQueue(UInt32 nOutputs, ref McxOutput[] moutputs)
        {
            for (uint i = 0; i < nOutputs; i++) {
                moutputs[i] = new McxOutput();
                executive.SetOutput(i, moutputs[i]);
            }
        }
        #region IMcxComponent implementation

        /// <summary>
        /// Initializes the specified Component.
        /// </summary>
        /// <param name="any">
        /// The VS object for Initialize or <see langword="null"/> for Deinitialize.
        /// </param>
        public void Initialize(Object any)
        {
            // Null means deinitialize: the held executive is released before the reference is
            // dropped.
            if (any == null && executive != null) {
                Exports.ReleaseAll(executive);
            }
            this.executive = (IVSObjectExec2)any;
        }

        /// <summary>
        /// Sets or clears the Mathcad status bar error indicator.
        /// </summary>
        /// <param name="bSet">if set to <see langword="true"/> [b set].</param>
        public void McError(Boolean bSet)
        {
            if (executive != null) {
                executive.Error(bSet ? 1 : 0);
            }
        }

        public object[] Eval(object[] inputs, object unitSystem)
		{
            object[] output = null;
            // A re-entrant call, for example one arriving through DoEvents, returns null instead
            // of running a second time. Only the flag check is locked.
            lock (this) {
                if (running) {
                    return null;
                }
                running = true;
            }
            // Cleared so that only an error reported through Error during this run replaces the
            // thrown exception.
            lastError = null;
            try {
                // Obtain the number of inputs and outputs.
                UInt32 nInputs = 0, nOutputs = 0;
                executive.GetNumPorts(ref nInputs, ref nOutputs);
                // Kept so the port count can be restored if FixInputs widens it.
                UInt32 saveInputs = nInputs;

                bool isChanged = FixInputs(ref inputs, ref nInputs, ref nOutputs);
                try {
				    // Create input queue
				    McxInput[] minputs = new McxInput[nInputs];
                        GC.KeepAlive(minputs);
                    CreateInputQueue(nInputs, ref minputs, inputs, unitSystem as Mcd.UnitSystem);
				
				    // Create the outputs queue.
				    McxOutput[] moutputs = new McxOutput[nOutputs];
                        GC.KeepAlive(moutputs);
                    CreateOutputQueue(nOutputs, ref moutputs);

                    //
                    //Execute the logic...
                    //
                    key = 1;
                    // Stepped sets key to 0 when execution finishes. Step may return before then.
                    executive.StateChange(VSAPPSTATE.VSA_RUN);
                    try {
                        executive.Step(ref key);	// async execution
                        
                        // In single-threaded mode, messages are pumped so callbacks arriving on
                        // this thread can run. Otherwise the thread only yields its time slice.
                        while (key > 0) {      // async execution
                            if (MultiThreaded) {
                                Thread.Sleep(0);                                
                            } else {
                                System.Windows.Forms.Application.DoEvents(); // allow event/messaging system to run
                            }
                        }

                    } finally {   //VS_STOP
                        // After a normal finish, this takes key from 0 to -1.
                        System.Threading.Interlocked.Decrement(ref key);
                        executive.StateChange(VSAPPSTATE.VSA_STOP);
                    }
                    
                    // Dequeue the outputs...
				    if (nOutputs == 0) {
                        // The port-restoring finally below still runs.
                        return null;
                    }

				    // Encapsulate all output being returned to MCAD in an object array.
                    output = new object[nOutputs];
				    for (uint i=0;  i < nOutputs; i++) {
                        output[i] = VSValueFactory.VSDataToAutomation(moutputs[i].Data, unitSystem as Mcd.UnitSystem);
					    if (output[i] == null) {
                            throw new Exception("null pointer");
                        }
				    }
                    return output;
                } finally {
                    //Cannot clean this up afterwards as the object array may still be used.
                    //Vectorize may call eval again as arguments are recieved.
                    if (isChanged) {
                        executive.SetNumPorts(saveInputs, nOutputs, false);
                    }
                }
            } catch (Exception e) {
                    // An error reported through the Error callback takes precedence over the
                    // exception caught here.
                    if (lastError == null) {
                    lastError = e;
                }
                throw lastError;
            } finally {
                // Reached only by the call that set running, on every exit path, so a later Eval
                // can run.
                running = false;
            }
        }
		
		/// <summary>
		/// Completion callback. Zeroing key ends the wait loop in Eval.
		/// </summary>
		public void Stepped(VSINTERFACESLib.IVSObject lpVSObject, ref int lpKey )
		{
            key = lpKey = 0;  // Only used with underlying MathScape code gen engine
        }

        public void GetAppState(VSINTERFACESLib.IVSObject lpVSObject, ref VSINTERFACESLib.VSAPPSTATE pState)
		{
			// Always reports running, whatever state was set.
			pState = VSINTERFACESLib.VSAPPSTATE.VSA_RUN;
		}
		
		/// <summary>
		/// The recorded error is rethrown only if Eval then fails.
		/// </summary>
		public void Error(VSINTERFACESLib.IVSObject lpVSObject, string pcszError)
		{
			McError(true);		
			lastError = new Mpl.Run.AppException(pcszError);
		}
		
        public void SetAppState(VSINTERFACESLib.IVSObject lpVSObject, VSINTERFACESLib.VSAPPSTATE vsState)
		{			
        }
		
		#endregion
	}
}
