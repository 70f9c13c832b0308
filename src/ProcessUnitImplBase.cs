/*
 * Adapts the IProcessUnit interface onto abstract methods that each concrete process unit
 * implements, wrapping them with timing, logging and error handling. Initialize and Clear call
 * Enable and Disable, log any call that takes 500 ms or more, and turn exceptions into a log entry
 * (and a false result for Initialize). Both Update overloads share one private Update that asks
 * CanExecute first and then runs the timestamp-based or the frame-based Execute. The parameter,
 * transaction and run-mode calls forward directly to the abstract members, and Release disposes
 * the unit only once.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Alsaren.DataManager;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Processing;
using Alsaren.DataManager.Render;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.DataTypes;
using Alsaren.Infrastructure.Times;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process.ProcessUnits;
using RunResult = ProcessMgr.RunResult;
using TransactionResult = ProcessMgr.TransactionResult;
using ParamResult = ProcessMgr.ParamResult;
using UpdateResultEnum = ProcessMgr.UpdateResultEnum;

namespace Alsaren.ProcessUnits.DisplayLib
{
	public abstract class ProcessUnitImplBase : IProcessUnit
	{
		private bool _disposed;
		/// <summary>
		/// Read once per instance from the FactoryDebug/MonitorStartup resource; when true,
		/// Initialize logs how long Enable took and Update logs slow calls made in the first second
		/// after Enable.
		/// </summary>
		private readonly bool _monitorStartup;
        /// <summary>
        /// Environment.TickCount taken right after Enable, but only when _monitorStartup is true,
        /// which is also the only case in which Update compares against it.
        /// </summary>
        protected int _ticksAfterEnabled;
		protected int _alsarenDebugFlag;
		protected TimeStamp _dataMgrTimeStamp;

        protected static bool AllowDebugBreaks { get; private set; }  

		/// <summary>
		/// Reading of Logger.ErrorMonitorClock at the last logged Update failure, so each instance
		/// logs at most one failure per 5000 ms.
		/// </summary>
		private double _lasTick = 0;
		private readonly CpuClock _errorMonitorClock = new CpuClock();

		/// <summary>
		/// Number of Update exceptions tolerated across all process units before they are rethrown;
		/// read once from Display/MaxAllowedExceptions and defaults to 0.
		/// </summary>
		private static readonly int _postProcessExceptionThreshold;
		/// <summary>
		/// Static, so every unit adds to the same count, and nothing here resets it; with the
		/// default threshold of 0 the very first exception exceeds it and is rethrown.
		/// </summary>
		private static int _exceptionCounter;

		/// <summary>
		/// Runs once before the type is first used, so the static settings keep the resource values
		/// seen at that moment.
		/// </summary>
		static ProcessUnitImplBase()
		{
			_postProcessExceptionThreshold = ResourceManager.GetValue("Display", "MaxAllowedExceptions", 0);
			AllowDebugBreaks = ResourceManager.GetValue("DebugBreaks", "ProcessUnitCriticalError", false);
		}

		/// <summary>
		/// Replaced as a whole by SetLinkOptions; it starts as an empty list so DumpOptions works
		/// before any options arrive.
		/// </summary>
		protected IList<ProcessUnitOptions> ProcessUnitOptions { get; private set; }

		// Identifier
		// Normally, same as the class name. It is used to make debug messages readable.
		protected ProcessUnitId ProcessUnitName { get; set; }

		protected ProcessUnitImplBase()
		{
			ProcessUnitOptions = new List<ProcessUnitOptions>();
            _monitorStartup = ResourceManager.GetValue<bool>("FactoryDebug", "MonitorStartup", false);
		}

		public virtual RunResult CalcParam(DataModelBase dmObj, RecordParams paramName, object arg, ref object ret)
		{
			return RunResult.NotSupported;
		}

		public virtual void SetLinkOptions(IList<ProcessUnitOptions> options)
		{
			ProcessUnitOptions = options;
		}

		/// <summary>
		/// Writes each option followed by a slash, so options A and B give "A/B/" and an empty list
		/// gives an empty string.
		/// </summary>
		protected string DumpOptions()
		{
			var sb = new StringBuilder();
			foreach (ProcessUnitOptions t in ProcessUnitOptions) {
				sb.AppendFormat("{0}/", t);
			}
			return sb.ToString();
		}

		#region Factory reset to startup

		/// <summary>
		/// The flag makes repeated calls, including those made through IProcessUnit.Release, run
		/// Dispose(true) at most once; it is set before the call, so a Dispose(true) that throws is
		/// not retried.
		/// </summary>
		public void Dispose()
		{
			if (!_disposed)
			{
				_disposed = true;
				Dispose(true);
			}
		}

		/// <summary>
		/// IProcessUnit.SetViewPort lands here, so any unit that receives viewport changes must
		/// override this.
		/// </summary>
		public virtual void SetDisplayViewPort(IntRect viewPort)
		{
			throw new InvalidOperationException("Shall not reach here");
		}

		/// <summary>
		/// Disables the unit through Disable; exceptions are logged and swallowed, so the caller
		/// never sees a failure, and on a disposed unit it only logs a warning.
		/// </summary>
		void IProcessUnit.Clear()
		{
			if (_disposed)
			{
				Logger.WriteLineWarning("IProcessUnit.Clear failed, ProcessUnit {0} is already disposed.", this);
				return;
			}
			try
			{
				var clock = new CpuClock();
				Disable();
				if (clock.TotalMilliSeconds >= 500.0)
				{
					Logger.WriteLineError("ProcessUnit.Clear({0}), {1:F3} ms", GetName(), clock.TotalMilliSeconds);
				}
			}
			catch (Exception e)
			{
				Logger.WriteLineError("IProcessUnit.Clear failed. ex:{0}", e);
			}
		}

		/// <summary>
		/// Returns Enable's result; an exception is logged and reported as false instead of
		/// propagating.
		/// </summary>
		bool IProcessUnit.Initialize()
		{
			try
			{
				var clock = new CpuClock();
				var ret = Enable();
				if (_monitorStartup)
				{
					Logger.ForceWriteLine("{0}.Enable {1:F2} ms", GetType().Name, clock.TotalMilliSeconds);
					_ticksAfterEnabled = Environment.TickCount;
				}
				if (clock.TotalMilliSeconds >= 500.0)
				{
					Logger.WriteLineError("ProcessUnit.Initialize({0}), {1:F3} ms", GetName(), clock.TotalMilliSeconds);
				}
				return ret;
			}
			catch (Exception e)
			{
				Logger.WriteLineError("ProcessUnit.Initialize failed. ex:{0}", e);
				return false;
			}
		}

		#endregion

		void IProcessUnit.SetLinkParam(ProcessorCmdEnum paramName, object param)
		{
			SetProcessorParam(paramName, param);
		}

		bool IProcessUnit.GetLinkParam(ProcessorCmdEnum paramName, out object param)
		{
			return GetProcessorParam(paramName, out param);
		}

		/// <summary>
		/// Shared body of both IProcessUnit.Update overloads: a null frame selects the timestamp
		/// Execute, otherwise the frame Execute runs. Returns null when CanExecute is not Normal or
		/// when Execute throws and the exception is not rethrown.
		/// </summary>
		private Frame Update(double dataManagerTime, Frame frame)
		{
			var canExecute = CanExecute();
			Frame returnFrame = null;

			if (canExecute == UpdateResultEnum.Normal)
			{
				try
				{
					CpuClock clock = null;
					if (_monitorStartup)
					{
						clock = new CpuClock();
					}

					returnFrame = frame == null
						? Execute(new TimeStamp(dataManagerTime))
						: Execute(frame);

					// Startup timing: only calls slower than 1 ms within 1000 ms of Enable are
					// logged, and only when _monitorStartup created the clock.
					if (clock != null && Environment.TickCount - _ticksAfterEnabled < 1000 && clock.TotalMilliSeconds > 1.0)
					{
						Logger.ForceWriteLine("{0}.Update, {1:F2} ms", GetType().Name, clock.TotalMilliSeconds);
					}
				}
				catch (Exception e)
				{
					// Limit error log frequency,
					// Because some error may cause log explosion.
					if (Math.Abs(Logger.ErrorMonitorClock.TotalMilliSeconds - _lasTick) >= 5000)
					{
						Logger.WriteLineError("ProcessUnit({0}).Update failed. ex:{1}", GetType().Name, e);
						_lasTick = Logger.ErrorMonitorClock.TotalMilliSeconds;
					}

					// Every failure counts toward the shared threshold, whether or not it was
					// logged.
					_exceptionCounter++;
					if (_exceptionCounter > _postProcessExceptionThreshold)
						throw;
				}
			}
			else
			{
				// The unit cannot run, so an input frame it will not pass on is disposed here,
				// unless the frame carries the Recycle flag.
				if (frame != null && !frame.ContainsFlag(FrameFlagsEnum.Recycle))
					((IDisposable)frame).Dispose();
			}
			return returnFrame;
		}

		Frame IProcessUnit.Update(double dataManagerTime)
		{
			return Update(dataManagerTime, null);
		}

		Frame IProcessUnit.Update(Frame frame)
		{
			// Reads frame.FrameTime, so a null frame throws here and never reaches the timestamp
			// path.
			return Update((double)frame.FrameTime, frame);
		}

		void IProcessUnit.SetRunMode(RunModeEnum runMode)
		{
			SetRunMode(runMode);
		}

		void IProcessUnit.SetViewPort(IntRect viewPort)
		{
			SetDisplayViewPort(viewPort);
		}

		TransactionResult IProcessUnit.StartTransaction()
		{
			return BeginBatchParam();
		}

		TransactionResult IProcessUnit.DoTransaction()
		{
			return EndBatchParam();
		}

		ParamResult IProcessUnit.SetParam(DataModelBase dmObject, RecordParams paramName, object param)
		{
			return SetDmrParam(dmObject, paramName, param);
		}

		ParamResult IProcessUnit.GetParam(DataModelBase dmObject, RecordParams paramName, out object param)
		{
			return GetDmrParam(dmObject, paramName, out param);
		}

		RunResult IProcessUnit.CalcParameter(DataModelBase dmObject, RecordParams paramName, object placement, ref object returnValue)
		{
			return CalcParam(dmObject, paramName, placement, ref returnValue);
		}

		/// <summary>
		/// Always reports Normal, because Dispose itself ignores repeated calls.
		/// </summary>
		RunResult IProcessUnit.Release()
		{
			Dispose();
			return RunResult.Normal;
		}

		bool IProcessUnit.IsTimeDependent()
		{
			return IsTimeDependent();
		}

		#region Abstract members

		public abstract TransactionResult BeginBatchParam();
		public abstract void Disable();
		protected abstract void Dispose(bool disposeMe);
		public abstract bool Enable();
		public abstract TransactionResult EndBatchParam();
		public abstract Frame Execute(Frame inputFrame);
		public abstract Frame Execute(TimeStamp dmTimeStamp);
		public abstract ParamResult GetDmrParam(DataModelBase dmObj, RecordParams paramName, out object param);
		public abstract bool GetProcessorParam(ProcessorCmdEnum paramName, out object param);
		public abstract ParamResult SetDmrParam(DataModelBase dmObj, RecordParams paramName, object param);
		public abstract void SetProcessorParam(ProcessorCmdEnum paramName, object param);
		public abstract void SetRunMode(RunModeEnum runMode);
		public abstract void SetScannerCtrl(UpdateIdEnum enumValue);
		public abstract void PropagateOutputSetting(ModeRecord modeRecord, OutputSetting setting);
		/// <summary>
		/// Checked at the start of every Update; only Normal lets Execute run.
		/// </summary>
		protected abstract UpdateResultEnum CanExecute();

		#endregion

		/// <summary>
		/// Used by the slow-call logs in Clear and Initialize; relies on the derived class having
		/// set ProcessUnitName.
		/// </summary>
		public string GetName()
		{
			return ProcessUnitName.Name;
		}

		/// <summary>
		/// Defaults to true; IProcessUnit.IsTimeDependent forwards here, so a unit that does not
		/// depend on time overrides it.
		/// </summary>
		protected virtual bool IsTimeDependent()
		{
			return true;
		}

        public virtual bool IsRenderPromoter()
		{
			return false;
		}
	}
}
