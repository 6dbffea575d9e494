// Stand-in for the VisSim executive, the host program that runs a component's diagram.
// A managed IVSObjectExec2: it is made with the component it reports to, its port counts and
// the diagram to run (a function from the input data to the output data), and runs the
// diagram on another thread when it is stepped.
using System;
using System.Threading;
using VSINTERFACESLib;

namespace VisSim
{
    public class Executive : IVSObjectExec2
    {
        readonly IVSItemContainerExec container;
        readonly Func<IVSDataType[], IVSDataType[]> diagram;
        IVSQueueInput[] inputs;
        IVSQueueOutput[] outputs;

        public Executive(IVSItemContainerExec container, uint nInputs, uint nOutputs,
            Func<IVSDataType[], IVSDataType[]> diagram)
        {
            this.container = container;
            this.diagram = diagram;
            SetNumPorts(nInputs, nOutputs, false);
        }

        public int Origin { get; set; }
        public string CWD { get; set; }

        /// <summary>The error flag that the component sets or clears.</summary>
        public int ErrorFlag { get; private set; }

        public void GetNumPorts(ref uint nInputs, ref uint nOutputs)
        {
            nInputs = (uint)inputs.Length;
            nOutputs = (uint)outputs.Length;
        }

        public void SetNumPorts(uint nInputs, uint nOutputs, bool notify)
        {
            inputs = new IVSQueueInput[nInputs];
            outputs = new IVSQueueOutput[nOutputs];
        }

        public void SetInput(uint index, IVSQueueInput input) { inputs[index] = input; }
        public void SetOutput(uint index, IVSQueueOutput output) { outputs[index] = output; }

        /// <summary>The stand-in runs whenever it is stepped.</summary>
        public void StateChange(VSAPPSTATE state) { }

        public void Error(int set) { ErrorFlag = set; }

        /// <summary>
        /// Takes each input, runs the diagram and sends each result, on another thread;
        /// reports a failure with Error and the end with Stepped.
        /// </summary>
        public void Step(ref int key)
        {
            int stepKey = key;
            new Thread(() => {
                try {
                    IVSDataType[] data = Array.ConvertAll(inputs, input => {
                        input.IsReady();
                        return input.Recv();
                    });
                    IVSDataType[] results = diagram(data);
                    for (int i = 0; i < outputs.Length && i < results.Length; i++) {
                        outputs[i].IsReady();
                        outputs[i].Send(results[i]);
                    }
                } catch (Exception e) {
                    container.Error(this, e.Message);
                } finally {
                    container.Stepped(this, ref stepKey);
                }
            }).Start();
        }
    }
}
