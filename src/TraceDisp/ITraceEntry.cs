namespace Alsaren.ProcessUnits.DisplayLib.TraceDisp
{
    using Alsaren.DataManager.Base;
    using Alsaren.DataTypes;
    using Alsaren.Enums;
    using ParamResult = ProcessMgr.ParamResult;

    /// <summary>
    /// Represents a collection of points associated with a particular user input.
    /// </summary>
    public interface ITraceEntry
    {
        /// <summary>
        /// Gets the trace entry type.
        /// IT is assigned by TraceEntryFactory.
        /// </summary>
        TraceTypeEnum Type { get; }

        /// <summary>
        /// Gets the array of points along the trace entry.
        /// </summary>
        double[] PolyLine { get; }

        /// <summary>
        /// To accumulate a trace entry through user interactions.
        /// </summary>
        void DoTransaction();

        /// <summary>
        /// Gets Dmr Param
        /// </summary>
        /// <param name="dmObj">DataModelBase</param>
        /// <param name="paramName">parameter</param>
        /// <param name="param">param</param>
        /// <returns>result</returns>
        ParamResult GetDmrParam(DataModelBase dmObj, Alsaren.DataManager.Infrastructure.RecordParams paramName, ref object param);

        /// <summary>
        /// Read State from DataManager
        /// </summary>
        /// <param name="dmObj">DataModelBase</param>
        /// <param name="category">category</param>
        void ReadStateFromDataManager(DataModelBase dmObj, Alsaren.DataManager.Infrastructure.ParamCategoryEnum category);

        /// <summary>
        /// Reset TracePoints
        /// </summary>
        /// <param name="count">count</param>
        void ResetTracePoints(int count);

        /// <summary>
        /// Save State To DataManager
        /// </summary>
        /// <param name="dmObj">Base Object</param>
        /// <param name="category">category</param>
        void SaveStateToDataManager(DataModelBase dmObj, Alsaren.DataManager.Infrastructure.ParamCategoryEnum category);

        /// <summary>
        /// Set Dmr Param
        /// </summary>
        /// <param name="dmObj">dmObj</param>
        /// <param name="paramName">param</param>
        /// <param name="param">object</param>
        /// <returns>ParamResult</returns>
        ParamResult SetDmrParam(DataModelBase dmObj, Alsaren.DataManager.Infrastructure.RecordParams paramName, object param);

        /// <summary>
        /// Update Trace Samples.
        /// </summary>
        /// <param name="startTime">Start Time</param>
        /// <param name="endTime">End Time</param>
        /// <param name="samples">Trace samples</param>
        /// <param name="times">Corresponding time stamps</param>
        /// <returns>true if success</returns>
        bool UpdateTraceSamples(double startTime, double endTime, out TraceDataInfo[] samples, out double[] times);

        /// <summary>
        /// Update Trace Times
        /// </summary>
        /// <param name="startTime">Start Time</param>
        /// <param name="endTime">End Time</param>
        /// <param name="times">Corresponding time stamps</param>
        /// <returns>true if success</returns>
        bool UpdateTraceTimes(double startTime, double endTime, out double[] times);

        /// <summary>
        /// Convert the trace value to displyable value which is the same as device displays.
        /// </summary>
        /// <param name="traceValue">the trace value to be converted</param>
        /// <returns>The value that is displayed</returns>
        double ValueToDisplay(double traceValue);
    }
}
