namespace Alsaren.ProcessUnits.DisplayLib.TFModeDisp.FlowVelocity
{
    using Alsaren.Core.CSharpWrap;
    using Alsaren.Core.Msgs;
    using Alsaren.Core.Threading;
    using Alsaren.DataManager.Base;
    using Alsaren.DataManager.Infrastructure;
    using Alsaren.DataTypes;
    using Alsaren.Infrastructure;
    using Alsaren.Infrastructure.DataTypes;
    using Alsaren.Utilities;
    using ThreadHelper = Alsaren.Infrastructure.DataTypes.ThreadHelper;

    /// <summary>
    /// Interface to setup and calculate for velocity based FlowVel algorithm.
    /// </summary>
    internal interface IFlowVelCalculator
    {
        /// <summary>
        /// Setup Dmr Parameter.
        /// </summary>
        /// <param name="b">currently not used</param>
        /// <param name="createFlowVelFetchParameter">currently not used</param>
        void SetDmrParam(bool b, FlowVelFetchParameter createFlowVelFetchParameter);

        /// <summary>
        /// Reset Color Bitmap
        /// </summary>
        void ResetColorBitmap();

        /// <summary>
        /// Enable and reset the filter if needed.
        /// </summary>
        void Enable();

        /// <summary>
        /// Dispose the FlowVel object.
        /// </summary>
        void Dispose();

        /// <summary>
        /// Turn of the algorithm, cancel current reset if any.
        /// </summary>
        void Disable();

        /// <summary>
        /// Calculate 
        /// </summary>
        /// <param name="paramName">The name of the parameter to calculate, ignored in the beginning phase of FlowVel</param>
        /// <param name="placement">The specifiers of the parameter to calculate, ignored in the beginning phase of FlowVel</param>
        /// <param name="createFlowVelFetchParameter">
        /// createFlowVelFetchParameterThe data type to fetch from the Data Manager in the pre-calcualtion, ignored in the beginning phase of FlowVel
        /// </param>
        /// <param name="returnValue">An object to accept result, which must be what the caller expected. Must be of ImageSource or bool type</param>
        /// <param name="scanConvertLock">scanConvertLock</param>
        void Calculate(RecordParams paramName, object placement, FlowVelFetchParameter createFlowVelFetchParameter, ref object returnValue, object scanConvertLock);
    }
}
