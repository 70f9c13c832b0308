/*
 * Holds the sample and beam coordinates of an acquisition grid, and wraps one interpolation call
 * as a filter. CenterPositionMap and BeamsMap are filled by Initialize, which must run before Find
 * or any getter returns meaningful values. CenterPositionMap also computes evenly spaced sample
 * positions into an array rented from ArrayCache.Double, and Dispose hands that array back.
 * VFuTransformFilter stores every argument of VFusionInputFrame.Interpolate at construction and
 * replays them when the filter chain calls Execute.
 */
using System;
using Alsaren.DataManager.Data;
using Alsaren.Infrastructure.Utilities;

namespace Alsaren.ProcessUnits.DisplayLib.VFUTransformerFilter
{
    internal class CenterPositionMap : ICenterPositionMap, IBeamsMap, IDisposable
    {
        /// <summary>
        /// Filled by Initialize; null before Initialize and after Dispose.
        /// </summary>
        double[] m_samplePosition; // [sampleNum].
        /// <summary>
        /// Refers to the caller's vectorAngles array itself rather than a copy, so later changes to
        /// that array show through Find.
        /// </summary>
        double[] m_beamPosition; // [beamNum].
        int m_sampleNum;
        int m_beamNum;
        double m_depthStart;
        double m_depthEnd;
        double m_scanWidth;
        double m_tantouROC;

        public int GetVertSize()
        {
            return m_sampleNum;
        }

        public double GetDepthStart()
        {
            return m_depthStart;
        }

        public void Find(int s, int b, out double sPos, out double bPos)
        {
            // An index outside the grid, or a map with no samples, yields (0, 0) instead of
            // throwing.
            if (0 != m_sampleNum && 0 <= b && b < m_beamNum && 0 <= s && s < m_sampleNum)
            {
                sPos = m_samplePosition[s];
                bPos = m_beamPosition[b];
            }
            else
            {
                sPos = 0.0;
                bPos = 0.0;
            }
        }

        public void Initialize(int noOfSamples, int noOfBeams, double[] vectorAngles, double depthStart, double depthEnd,
            double scanWidth, double origoZ, double tilt)
        {
            m_depthStart = depthStart;
            m_depthEnd = depthEnd;
            m_scanWidth = scanWidth;
            m_tantouROC = origoZ;

            m_sampleNum = noOfSamples;
            m_beamNum = noOfBeams;

            double cosTilt = Math.Cos(tilt);

            // Step between neighbouring samples: with 11 samples from depth 0 to 10 it is 1.0.
            double dz = (depthEnd - depthStart) / (m_sampleNum - 1.0);

            // Scaling by cos(tilt) shrinks the spread. At tilt π/3 the step above becomes 0.5, so
            // positions run 0, 0.5 … 5 instead of 0 … 10. The last position is depthStart +
            // (depthEnd − depthStart)·cos(tilt).
            dz *= cosTilt;

            m_beamPosition = vectorAngles;

            m_samplePosition = ArrayCache.Double.Rent(m_sampleNum);
            for (int i = 0; i < m_sampleNum; i++)
            {
                m_samplePosition[i] = depthStart + i*dz;
            }
        }

        public double GetDepthEnd()
        {
            return m_depthEnd;
        }

        public int GetBeamNum()
        {
            return m_beamNum;
        }

        public double GetOrigoZ()
        {
            return m_tantouROC;
        }

        public double GetScanWidth()
        {
            return m_scanWidth;
        }

        /// <summary>
        /// Returns the rented sample array once; nulling the field makes any later call do nothing.
        /// </summary>
        public void Dispose()
        {
            if (m_samplePosition != null)
            {
                ArrayCache.Double.Return(m_samplePosition);
                m_samplePosition = null;
            }
        }
    }

    /// <summary>
    /// Keeps only beam positions and no sample positions. Initialize ignores scanWidth and origoZ,
    /// and keeps the tilt argument as the steer angle.
    /// </summary>
    internal class BeamsMap : IBeamsMap
    {
        double[] m_beamPosition; // [beamNum].
        int m_sampleNum;
        int m_beamNum;
        double m_depthStart;
        double m_depthEnd;
        double m_steerAngle;

        public int GetVertSize()
        {
            return m_sampleNum;
        }

        public double GetDepthStart()
        {
            return m_depthStart;
        }

        /// <summary>
        /// bPos stays 0.0 for a beam index outside 0 … beamNum−1.
        /// </summary>
        public void Find(int b, out double bPos)
        {
            bPos = 0.0;
            if (0 <= b && b < m_beamNum)
            {
                bPos = m_beamPosition[b];
            }
        }

        public void Initialize(int noOfSamples, int noOfBeams, double[] vectorAngles, double depthStart,
            double depthEnd, double scanWidth, double origoZ, double tilt)
        {
            m_depthStart = depthStart;
            m_depthEnd = depthEnd;
            m_steerAngle = tilt;

            m_sampleNum = noOfSamples;
            m_beamNum = noOfBeams;

            m_beamPosition = vectorAngles;
        }

        public double GetDepthEnd()
        {
            return m_depthEnd;
        }

        public int GetBeamNum()
        {
            return m_beamNum;
        }

        public double GetSteerAngle()
        {
            return m_steerAngle;
        }
    }

    #region VFU_TransformFilter

    internal class VFuTransformFilter : Common.FilterProxy
    {
        private VFusionInputFrame _vfusionInputFrame;
        private TimeStamp _frameTime;
        private IntPtr _in;
        private int _vectorIncrement;
        private IntPtr _out;
        private int _beamStart;
        private int _beamEnd;

        private readonly bool _iqData;

        public VFuTransformFilter(VFusionInputFrame vfusionInputFrame, TimeStamp frameTime,
            IntPtr input, int vectorIncrement, IntPtr output, int beamStart, int beamEnd, bool iqData)
        {
            _vfusionInputFrame = vfusionInputFrame;
            _frameTime = frameTime;

            _in = input;
            _vectorIncrement = vectorIncrement;
            _out = output;
            _beamStart = beamStart;
            _beamEnd = beamEnd;
            _iqData = iqData;
        }

        /// <summary>
        /// Ignores all of its own arguments and runs the interpolation with the values stored by
        /// the constructor, always reporting success.
        /// </summary>
        public override bool Execute(IntPtr pOut, IntPtr pIn, int outputSize, int w, int h)
        {
            _vfusionInputFrame.Interpolate(_frameTime, _in, _vectorIncrement, _out, _beamStart, _beamEnd, _iqData);
            return true;
        }
    }

    #endregion VFU_TransformFilter
}
