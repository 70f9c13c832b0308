/*
 * Holds one input frame of the fusion with the scan geometry read for it from the mode record, and
 * resamples its beams onto the geometry of a shared base frame. Initialize is called per frame: it
 * reads angles, width, origin, depths, array type and focus, and sets _paramsChanged when any
 * differs from the stored value. Only then are the sample map and the interpolator's tables
 * rebuilt against the base frame's center map. Interpolate does nothing until a rebuild has
 * succeeded, and a frame without a base frame copies its beams instead of interpolating.
 * UpdateOtvfAngles supplies the tilt list that Initialize uses to pick one block of scan angles.
 */
namespace Alsaren.ProcessUnits.DisplayLib.VFUTransformerFilter
{
    using System;
    using System.Collections.Generic;
    using Alsaren.DataManager;
    using Alsaren.DataManager.Base;
    using Alsaren.DataManager.Data;
    using Alsaren.DataManager.Modes;
    using Alsaren.Infrastructure;
    using Alsaren.Utilities;
    using Alsaren.DataManager.ImageBuffer;
    using Alsaren.DataManager.Infrastructure;
    public class VFusionInputFrame
    {
        /// <summary>
        /// Created in Initialize from the array type and product code and replaced when the type
        /// changes; it stays null for a frame without a base frame.
        /// </summary>
        private IVFusionTransformerInterpolator _interpolator;
        /// <summary>
        /// Read once from the resources, default false; derived frames use it to gate their log
        /// output.
        /// </summary>
        protected bool _debugMe = Alsaren.Infrastructure.ResourceManager.GetValue<bool>("DebugLog", "VFusionDebug", false);

        /// <summary>
        /// Focus last handed to the interpolator; a change of more than 1e-6 forces a rebuild.
        /// </summary>
        private double _focus;

        /// <summary>
        /// Null marks this frame as the base frame itself (IsBaseFrame).
        /// </summary>
        private readonly IBaseFrame _baseFrame;

        /// <summary>
        /// Cleared at the start of each Initialize and set by any geometry change; it decides
        /// whether maps and interpolation tables are rebuilt.
        /// </summary>
        protected bool _paramsChanged;

        private bool _NewWriteZoomVfusion;
        /// <summary>
        /// Gates Interpolate; set true only by a rebuild in which every parameter read succeeded.
        /// </summary>
        protected bool _initialized;
        protected bool _isConvexNeedleFrame;
        /// <summary>
        /// When non-empty, Initialize expects the scan angle array to hold one block of angles per
        /// tilt.
        /// </summary>
        private double[] _otvfTilts = Array.Empty<double>();

        internal int DataId { get; }

        public double Tilt { get; private set; }

        protected IVector3D GridSize { get; private set; }

        protected double ScanWidth { get; private set; }

        protected double OrigoZ { get; private set; }

        protected double[] VectorAngles { get; private set; }

        protected int NoOfBeams { get; private set; }

        protected int NoOfSamples { get; private set; }

        protected double DepthStart { get; private set; }

        protected double DepthEnd { get; private set; }

        protected ModeRecord ModeRecord { get; private set; }

        protected IBeamsMap PositionMap { get;  private set; }

        public double OtvfTilt { get; private set; }
        public double OtvfOffset { get; private set; }

        private bool IsBaseFrame => this._baseFrame == null;

        /// <summary>
        /// A frame interpolated onto baseFrame; the CenterPositionMap set by the chained
        /// constructor is replaced by a BeamsMap.
        /// </summary>
        public VFusionInputFrame(int dataId, double otvfTilt, double otvfOffset, IBaseFrame baseFrame) : this(dataId, otvfTilt, otvfOffset)
        {
            this._baseFrame = baseFrame;
            this.PositionMap = new BeamsMap();
        }

        /// <summary>
        /// This constructor alone creates a CenterPositionMap and leaves _baseFrame null, so a
        /// frame built only through it is a base frame.
        /// </summary>
        protected VFusionInputFrame(int dataId, double otvfTilt, double otvfOffset)
        {
            this.DataId = dataId;
            this.DepthStart = -1;
            this.Tilt = double.NaN;
            this.OtvfTilt = otvfTilt;
            this.OtvfOffset = otvfOffset;
            this.PositionMap = new CenterPositionMap();
            this._NewWriteZoomVfusion = Alsaren.Infrastructure.ResourceManager.GetValue<bool>("Product-GeneralSpecification", "NewWriteZoom", false);
        }

        /// <summary>
        /// The map is disposed only if it implements IDisposable; nulling the interpolator makes a
        /// later Initialize create a new one.
        /// </summary>
        public void Dispose()
        {
            (this.PositionMap as IDisposable)?.Dispose();
            if (this._interpolator != null)
            {
                this._interpolator.Dispose();
                this._interpolator = null;
            }
        }

        /// <summary>
        /// This frame's map must be filled first, so Initialize calls GenerateSampleLocations right
        /// before this; the base frame's current center map is the target geometry.
        /// </summary>
        private void GenerateInterpolationData()
        {
            if (this.IsBaseFrame)
            {
                return;
            }

            this._interpolator.Initialize(this.PositionMap, this._baseFrame.GetBaseLocations(), this._isConvexNeedleFrame);
        }

        private void GenerateSampleLocations()
        {
            this.PositionMap.Initialize(
             this.NoOfSamples,
              this.NoOfBeams,
              this.VectorAngles,
                this.DepthStart,
                 this.DepthEnd,
                  this.ScanWidth,
                   this.OrigoZ,
                    this.Tilt);
            Logger.ForceWriteLineIf(false, "GenerateSampleLocations {0}-{1}-{2}-{3}-{4}-{5}-{6}-{7}",
                this.NoOfSamples,
              this.NoOfBeams,
            this.VectorAngles.Length,
                this.DepthStart,
                 this.DepthEnd,
                  this.ScanWidth,
                   this.OrigoZ,
                    this.Tilt);
        }

        /// <summary>
        /// Returns Success only when every required read succeeded and the kept angle count equals
        /// the beam count; the only early return is when no interpolator can be created for the
        /// array type.
        /// </summary>
        public virtual ProcessMgr.RunResult Initialize(ModeRecord modeRecord, double sAngle, int modeDataId, IVector3D gridSize, TimeStamp timeStamp, bool isConvexNeedleFrame)
        {
            var curTimeStamp = timeStamp;
            this.ModeRecord = modeRecord;
            this.GridSize = gridSize;

            bool success = true;
            this._paramsChanged = false;
            this._isConvexNeedleFrame = isConvexNeedleFrame;
            object value;

            bool updateVectorAngles = false;
            bool tiltChanged = false;

            // A tilt change alone also makes the angles be stored again below, so the forced-zero
            // shift is reapplied with the new tilt.
            if (!this.Tilt.NearlyEqual(sAngle))
            {
                this.Tilt = sAngle;
                tiltChanged = true;
                this._paramsChanged = true;
            }

            double[] angles;
            // step stays 1 without OTVF tilts, so the angle array is used whole.
            var step= 1;
            var result = this.ModeRecord.TryGetParameter(modeDataId, RecordParams.SpcTr_lineScanAngles, out angles, curTimeStamp);
            if (_otvfTilts.Length!=0)
            {
                result &= this.ModeRecord.TryGetParameter(RecordParams.InPlane_OTVF_ShiftOrTilt_Parameters, out step, curTimeStamp);
            }

            if (result)
            {
                // With OTVF the record holds step blocks of angles, each of which must have
                // gridSize.Beams entries. On a mismatch the angles are read again without data id
                // or time stamp, and a second mismatch is only logged.
                if(angles.Length/step != gridSize.Beams)
                {
                    Logger.ForceWriteLine("Mara Check: SpcTr_lineScanAngles AngleNum {0} !=  gridSize.Beams {1}.", angles.Length, gridSize.Beams);
                    angles = this.ModeRecord.GetParameter(RecordParams.SpcTr_lineScanAngles, Array.Empty<double>());
                    if (angles.Length / step != gridSize.Beams)
                    {
                        Logger.WriteLineError("Mara Check: SpcTr_lineScanAngles AngleNum {0} !=  gridSize.Beams {1} with the latest SpcTr_lineScanAngles", angles.Length, gridSize.Beams);
                    }
                }
                if (_otvfTilts.Length != 0)
                {
                    // Example: 384 angles with step 3 give blocks of 128. tiltAngles takes all of
                    // _otvfTilts when it has exactly step entries, otherwise the step entries
                    // starting at modeDataId*step. If OtvfOffset is at index 1 of tiltAngles,
                    // angles 128 to 255 are kept. IndexOf matches exactly; a missing offset gives
                    // -1, a negative source index, for which Array.Copy throws.
                    var newAngles = new double[angles.Length / step];
                    var tiltAngles = new double[step];

                    if (_otvfTilts.Length== tiltAngles.Length)
                    { _otvfTilts.CopyTo(tiltAngles, 0); }
                    else
                    {
                        Array.Copy(_otvfTilts, modeDataId * step, tiltAngles, 0, step);
                    }

                    Array.Copy(angles, Array.IndexOf(tiltAngles, this.OtvfOffset)*newAngles.Length, newAngles, 0, newAngles.Length);
                    angles = newAngles;
                }
                // A changed count, or any angle differing beyond NearlyEqual, counts as a change.
                if (angles.Length != this.NoOfBeams)
                {
                    this._paramsChanged = true;
                }
                else
                {
                    for (int i = 0; i < angles.Length; i++)
                    {
                        if (!angles[i].NearlyEqual(this.VectorAngles[i]))
                        {
                            this._paramsChanged = true;
                            break;
                        }
                    }
                }

                // NoOfBeams follows the angle count here; the grid check below may overwrite it,
                // and the length check near the end then fails the call.
                if (this._paramsChanged || tiltChanged)
                {
                    this.VectorAngles = angles;
                    updateVectorAngles = true;
                    this.NoOfBeams = angles.Length;
                }
            }
            else
            {
                success = false;
            }

            // The shift is applied only when the angles were just replaced, so it is not
            // subtracted again on calls where the angles are unchanged.
            if (updateVectorAngles)
            {
                result = this.ModeRecord.TryGetParameter(RecordParams.TranSp_isCvfBeamsForcedZero, out value, curTimeStamp);
                if (result && (bool)value) // Special case if zero beams can't be transmitted, then we need tilt
                {
                    for (int i = 0; i < this.NoOfBeams; i++)
                    {
                        this.VectorAngles[i] -= this.Tilt;
                    }
                }
            }

            result = this.ModeRecord.TryGetParameter(RecordParams.SpcTr_acutualImageWidth, out value, curTimeStamp);
            if (result && !this.ScanWidth.NearlyEqual((double)value))
            {
                this.ScanWidth = (double)value;
                this._paramsChanged = true;
            }
            else
            {
                // An unchanged value also arrives here, but then result is true; success becomes
                // false only when the read fails. A later successful read does not reset success,
                // so any failed read decides it.
                success = success && result;
            }

            result = this.ModeRecord.TryGetParameter(RecordParams.SpcTr_lowFreqOrigoDS, out value, curTimeStamp);
            if (result && !this.OrigoZ.NearlyEqual((double)value))
            {
                this.OrigoZ = (double)value;
                this._paramsChanged = true;
            }
            else
            {
                success = success && result;
            }

            // The grid dimensions win over the angle count, so a grid with another beam count
            // marks a change even when the angles did not change.
            if (this.NoOfSamples != gridSize.Samples || this.NoOfBeams != gridSize.Beams)
            {
                this.NoOfSamples = gridSize.Samples;
                this.NoOfBeams = gridSize.Beams;
                this._paramsChanged = true;
            }

            result = this.ModeRecord.TryGetParameter(RecordParams.SpcTr_startDepth, out value, curTimeStamp);
            if (result && !this.DepthStart.NearlyEqual((double)value))
            {
                this.DepthStart = (double)value;
                this._paramsChanged = true;
            }
            else
            {
                success = success && result;
            }

            result = this.ModeRecord.TryGetParameter(RecordParams.SpcTr_endDepth, out value, curTimeStamp);
            if (result && !this.DepthEnd.NearlyEqual((double)value))
            {
                this.DepthEnd = (double)value;
                this._paramsChanged = true;
            }
            else
            {
                success = success && result;
            }
            // Linear unless the record says the array is not linear; a forced-zero CVF flag
            // overrides either with VirtualConvex. A failed read keeps the earlier choice.
            var type = "Linear";
            result = this.ModeRecord.TryGetParameter(RecordParams.SpcTr_isLinearArray, out value, curTimeStamp);
            if (result && !(bool)value)
            {
                type = "Convex";
            }

            result = this.ModeRecord.TryGetParameter(RecordParams.TranSp_isCvfBeamsForcedZero, out value, curTimeStamp);
            if (result && (bool)value)
            {
                type = "VirtualConvex";
            }

            // The interpolator is rebuilt only when it is missing or of another type; setting
            // _paramsChanged makes sure the new one gets its tables generated below.
            if (!IsBaseFrame && (this._interpolator == null || type != this._interpolator.InterpolatorType()))
            {
                if (this._interpolator != null)
                {
                    this._interpolator.Dispose();
                }

                var productModel = this.ModeRecord.Record.GetDirectValue(RecordParams.System_ProductCode, string.Empty);
                this._interpolator = TiltToCenter.Create(type, productModel);
                // The old interpolator is already disposed, so _interpolator is left null and the
                // next Initialize tries to create one again.
                if (this._interpolator == null)
                {
                    return ProcessMgr.RunResult.ErrorFailed;
                }

                // The OTVF settings go through TiltToCenter, so a Create result of any other type
                // makes this cast throw InvalidCastException.
                var transformer = (TiltToCenter)this._interpolator;
                transformer.OtvfTilt = this.OtvfTilt;
                transformer.OtvfOffset = this.OtvfOffset;
                transformer.OtvfStrategy = modeRecord.GetParameter<OTVFStrategy>(RecordParams.InPlane_TransSp_StrategyOTVF, timeStamp);                
                this._paramsChanged = true;
            }

            if (!IsBaseFrame)
            {
                // Focus is the first focal midpoint when an OTVF strategy is active, the actual
                // focus depth when the NewWriteZoom flag and record setting are both on, and 0
                // otherwise.
                double temp = 0;
                if (modeRecord.GetParameter<OTVFStrategy>(RecordParams.InPlane_TransSp_StrategyOTVF, timeStamp) != OTVFStrategy.None)
                {
                    var ppnValue = modeRecord.GetParameter<double[]>(RecordParams.SpcTr_focalPointsMidPoint, timeStamp);
                    if (ppnValue != null && ppnValue.Length > 0)
                    {
                        temp= ppnValue[0];                                        
                    }
                }
                else if (this._NewWriteZoomVfusion && modeRecord.GetParameter<bool>(RecordParams.Raw_DataGeneration_NewWriting_Zoom_Enable, timeStamp))
                {
                    var focal= modeRecord.GetParameter<double>(RecordParams.SpcTr_acutualFocusPointDepth, timeStamp);
                    temp = focal;
                }

                ((TiltToCenter)this._interpolator).Focus = temp;
                // The interpolator always receives the focus, but only a change of more than 1e-6
                // triggers a rebuild.
                if (!NumericTools.AlmostEquals(this._focus, temp, 1e-06))
                {
                    this._focus = temp;
                    this._paramsChanged = true;
                }
            }

            // Catches both missing angles (a null length) and a grid beam count that differs from
            // the number of angles kept.
            if (this.VectorAngles?.Length != this.NoOfBeams)
            {
                Logger.WriteLineError("VFusionInputFrame.Initialize failed, VectorAngles.Length={0}, NoOfBeams={1}.", this.VectorAngles?.Length,this.NoOfBeams);
                success = false;
            }

            // A failed read together with a change clears _initialized, so Interpolate stops; with
            // no change the previous state stands even if a read failed.
            if (this._paramsChanged && !IsBaseFrame)
            {
                if (success)
                {
                    this.GenerateSampleLocations();
                    this.GenerateInterpolationData();
                    this._initialized = true;
                }
                else
                {
                    this._initialized = false;
                }
            }

            if (!IsBaseFrame)
            {
                // Ratios are written unless the PrepropFlux strategy is active with a nonzero
                // offset; this read uses the record default rather than the time stamp.
                if(modeRecord.GetParameter(RecordParams.InPlane_TransSp_StrategyOTVF, OTVFStrategy.None)!= OTVFStrategy.PrepropFlux
                    || OtvfOffset==0)
                {
                    // One fraction per beam, filled by the interpolator for NoOfSamples samples
                    // and stored under this frame's data id.
                    double[] samplesFraction = new double[this.NoOfBeams];
                    this._interpolator.GetValidSampleFractions(samplesFraction, this.NoOfSamples);
                    this.ModeRecord.SetParameter(modeDataId, RecordParams.SpcTr_valueRatio, samplesFraction, timeStamp);
                }
            }

            return success ? ProcessMgr.RunResult.Success : ProcessMgr.RunResult.ErrorFailed;
        }

        /// <summary>
        /// Handles beams beamStart through beamEnd inclusive; outputs are written only once
        /// Initialize has succeeded.
        /// </summary>
        public void Interpolate(TimeStamp frameTime, IntPtr input, int vectorIncrement, IntPtr output, int beamStart, int beamEnd, bool iqData)
        {
            if (!this._initialized)
            {
                return;
            }

            if (this.IsBaseFrame)
            {
                // Input beams lie vectorIncrement apart and output beams NoOfSamples apart, both
                // offsets added directly to the addresses. Beams 2 to 5 give numBeams 4, starting
                // at input + 2*vectorIncrement and output + 2*NoOfSamples.
                int vectorLength = this.NoOfSamples;
                IntPtr src = new IntPtr(input.ToInt64() + beamStart * vectorIncrement);
                int numBeams = beamEnd - beamStart + 1;
                IntPtr dst = new IntPtr(output.ToInt64() + beamStart * vectorLength);
                Frame.CopyData(dst, vectorLength, src, vectorIncrement, numBeams);
            }
            else
            {

                // IQ and plain data take separate interpolator routines over the same beam range.
                if (iqData)
                {
                    this._interpolator.Interpolate_IQ(input, vectorIncrement, output, beamStart, beamEnd);
                }
                else
                {
                    this._interpolator.Interpolate(input, vectorIncrement, output, beamStart, beamEnd);
                }
            }
        }

        /// <summary>
        /// A non-empty list resizes and overwrites the stored tilts; an empty list clears them, so
        /// the next Initialize uses the angle array whole.
        /// </summary>
        public void UpdateOtvfAngles(List<double> otvfTilt)
        {
            if (otvfTilt.Count>0)
            {
                Array.Resize(ref _otvfTilts, otvfTilt.Count);
                otvfTilt.CopyTo(_otvfTilts);
            }
            else if(_otvfTilts.Length!=0)
            {
                _otvfTilts = Array.Empty<double>();
            }
        }
    }
}
