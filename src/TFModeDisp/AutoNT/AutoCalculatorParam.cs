/*
 * Bundles the inputs of an automatic calculation into one read-only object: a depth range, a
 * graph-transform parameter set with its transformer, and two flip flags. Every value is set once
 * by the constructor and exposed through properties whose setters are private.
 */
using Alsaren.DataManager.Base;
using Alsaren.DataManager.GraphTransform;
using Alsaren.DataManager.Data;
using Alsaren.DataTypes;
using Alsaren.DataManager.Modes;

namespace Alsaren.ProcessUnits.DisplayLib.TFModeDisp.AutoNT
{
    class AutoCalculatorParam
    {
        public double DepthEnd { get; private set; }
        public double DepthStart { get; private set; }
        public bool IsFlipVertical { get; private set; }
        public bool IsFlipHorizontal { get; private set; }
        public Alsaren.DataManager.GraphTransform.GraphTransformParam GraphTransformParam { get; private set; }
        public Alsaren.DataManager.GraphTransform.GraphTransformer SwGraphTransformer { get; private set; }
        /// <summary>
        /// Stores each argument as given, with no check that depthStart lies below depthEnd and no
        /// null check on the two transform objects.
        /// </summary>
        public AutoCalculatorParam(double depthStart, double depthEnd,
            Alsaren.DataManager.GraphTransform.GraphTransformParam graphTransformParam, 
            Alsaren.DataManager.GraphTransform.GraphTransformer swGraphTransformer,
            bool isFlipVertical, bool isFlipHorizontal)
        {
            this.DepthEnd = depthEnd;
            this.GraphTransformParam = graphTransformParam;
            this.SwGraphTransformer = swGraphTransformer;
            this.IsFlipVertical = isFlipVertical;
            this.IsFlipHorizontal = isFlipHorizontal;
            this.DepthStart = depthStart;
        }
    }
}
