/*
 * Maps each output pixel of a virtual convex layout to a fractional source beam and sample,
 * treating the source beams as evenly spaced in angle across the output scan width. ResizeIf keeps
 * one rented array of those source beam angles, which CalcPosition refills on every call. For each
 * output beam and depth, CalcPosition solves for the source angle whose steered line reaches the
 * point, looks it up in that array and derives the source sample from the path length. A beam
 * stops at its first failure, and a final pass packs the positions as addresses and weights in
 * sixteenths.
 */
using System;
using Alsaren.Infrastructure.Utilities;

namespace Alsaren.ProcessUnits.DisplayLib.VFUTransformerFilter
{
    class VirtualConvexTiltToCenter : TiltToCenter
    {
        private double[] _srcVectorAngles;

        /// <summary>
        /// ResizeIf(0) returns any held array and rents nothing, so after this call the angle array
        /// is back in ArrayCache.
        /// </summary>
        protected override void OnDisposed()
        {
            base.OnDisposed();
            ResizeIf(0);
        }

        /// <summary>
        /// Returns the held array when its length differs, and rents one only when none is held and
        /// the length is positive. An unchanged source beam count therefore reuses the same array.
        /// </summary>
        private void ResizeIf(int length)
        {
            if (this._srcVectorAngles != null && this._srcVectorAngles.Length != length)
            {
                ArrayCache.Double.Return(this._srcVectorAngles);
                this._srcVectorAngles = null;
            }

            if (length > 0 && this._srcVectorAngles == null)
            {
                this._srcVectorAngles = ArrayCache.Double.Rent(length);
            }
        }

        public override void CalcPosition(IBeamsMap input, ICenterPositionMap output, Boolean isCurveNeedleEnhance)
        {
            BeamsMap si = (BeamsMap)input;
            CenterPositionMap so = (CenterPositionMap)output;

            // The scan is centered on zero: a width of 1.0 gives angles from −0.5 to 0.5.
            double angleS = so.GetScanWidth() / -2;
            double angleE = -angleS;

            double inDepthStart = so.GetDepthStart();
            double inDepthEnd = so.GetDepthEnd();

            this.m_dstBeamNum = so.GetBeamNum();
            this.m_dstSampleNum = so.GetVertSize();

            // Despite the Inv suffix this is depth per output sample. Line 1039 adds it to the
            // display start depth.
            double deltaDepthDstInv = (inDepthEnd - inDepthStart) / (this.m_dstSampleNum - 1);

            double inClockwise = angleS;
            double inClockwiseEnd = angleE;

            double inDepthStartAtP5 = si.GetDepthStart();
            double inDepthEndAtP5 = si.GetDepthEnd();

            this.m_srcBeamNum = si.GetBeamNum();
            this.m_srcSampleNum = si.GetVertSize();

            double deltaDepthSrcInv = (inDepthEndAtP5 - inDepthStartAtP5) / (this.m_srcSampleNum - 1);

            this._mapHelper.Allocate(this.m_dstSampleNum * this.m_dstBeamNum);

            this.m_nullList.Clear();

            this.ResizeIf(this.m_srcBeamNum);//动态更新长度
            // Example: a width of 1.0 and 5 source beams give −0.5, −0.25, 0, 0.25 and 0.5. The
            // search below relies on these angles rising with index.
            double inSinPartL = (inClockwiseEnd - inClockwise) / (this.m_srcBeamNum - 1);  //每个扫描线的角度分解量
            for (Int32 ib = 0; ib < this.m_srcBeamNum; ++ib)
            {
                this._srcVectorAngles[ib] = inClockwise + ib * inSinPartL;
            }

            double tilt = si.GetSteerAngle();
            double r = -so.GetOrigoZ();
            double ia = 0.0;
            double tanTilt = Math.Tan(tilt);
            double rTanTilt = r * tanTilt;
            double inSinPart;
            Int32 GetRadIndex_LN = -1;
            Int32 OuterIndex;

            for (Int32 ib = 0; ib < this.m_dstBeamNum; ++ib)
            {
                // -100 marks that no angle has been found yet. It is reset once per beam, so a
                // sample whose roots both fail the test below keeps the previous sample's angle.
                double dk = -100;

                GetRadIndex_LN = -1;

                OuterIndex = ib;

                // The search starts at the pair whose lower index equals the output beam, clamped
                // so that OuterIndex + 1 stays valid. OuterIndex carries over between samples.
                if (OuterIndex >= this.m_srcBeamNum - 1)
                    OuterIndex = this.m_srcBeamNum - 2;

                // The display beam angles are spread evenly across the scan width.
                inSinPart = inClockwise + ib * (this.m_dstBeamNum > 1 ? (inClockwiseEnd - inClockwise) / (this.m_dstBeamNum - 1) : 0);

                double sinB = Math.Sin(inSinPart);
                double cosB = Math.Cos(inSinPart);

                int pBeam = ib * m_dstSampleNum;
                int ir = 0;
                for (; ir < this.m_dstSampleNum; ++ir)
                {
                    Boolean dj = false;

                    double pd = inDepthStart + ir * (deltaDepthDstInv);

                    // A zero cosine would make r / cosB divide by zero below, so the beam ends
                    // here.
                    if (cosB == 0)
                    {
                        break;
                    }

                    // With tilt, tan(dk) solves rTanTilt·t² + mpk·t + xhcb = 0. Without it the
                    // equation is linear and dk = atan(−xhcb/mpk). Example: with no tilt and beam
                    // angle 0, xhcb is 0 and dk is 0.
                    if (rTanTilt != 0)
                    {
                        double mpk = -tanTilt * sinB * (r / cosB + pd) - r - pd * cosB;
                        double xhcb = (r / cosB + pd) * sinB - pd * cosB * tanTilt;

                        double u = Math.Sqrt(mpk * mpk - 4 * rTanTilt * xhcb);

                        double up = (-mpk + u) / 2 / rTanTilt;
                        double down = (-mpk - u) / 2 / rTanTilt;
                        double tps = Math.Atan(up);
                        double pks = Math.Atan(down);

                        // A negative discriminant makes Math.Sqrt return NaN, and a zero one gives
                        // 0. Both fail u > 0 and end the beam.
                        if ((u > 0))
                        {
                            // For tilt ≥ 0, tps is tried before pks, and the first one not above
                            // the beam angle (within 1E-05) is taken. For negative tilt, the first
                            // one not below it is taken.
                            if (tilt >= 0)
                            {
                                if (tps <= inSinPart + 1E-05)
                                    dk = tps;
                                else if (pks <= inSinPart + 1E-05)
                                    dk = pks;
                            }
                            else
                            {
                                if (tps >= inSinPart - 1E-05)
                                    dk = tps;
                                else if (pks >= inSinPart - 1E-05)
                                    dk = pks;
                            }
                        }
                        else
                        {
                            break;  //无方程解情况则停止后续计算
                        }
                    }
                    else
                    {
                        double mpk = -r - pd * cosB;
                        double xhcb = (r / cosB + pd) * sinB;
                        if (!(mpk == 0))
                            dk = Math.Atan(-xhcb / mpk);
                        else
                        {
                            break;
                        }
                    }

                    // Walks OuterIndex up or down to the pair of source angles around dk. Snapping
                    // within 1E-05 and linear interpolation then give the fractional beam ia.
                    for (; OuterIndex >= 0 && OuterIndex <= m_srcBeamNum - 2;)
                    {
                        double lj_fVLVector = this._srcVectorAngles[OuterIndex];
                        double fj_fHLVector = this._srcVectorAngles[OuterIndex + 1];

                        if (dk == -100)
                        {
                            break;  //无解则跳出
                        }

                        if (Math.Abs(dk - lj_fVLVector) < 1E-05)
                        {
                            ia = OuterIndex;
                            dj = true;
                            break;
                        }
                        if (Math.Abs(dk - fj_fHLVector) < 1E-05)
                        {
                            ia = OuterIndex + 1;
                            dj = true;
                            break;
                        }

                        if (dk > fj_fHLVector)
                        {
                            OuterIndex++;
                        }
                        else if (dk < lj_fVLVector)
                        {
                            OuterIndex--;
                        }
                        else
                        {
                            ia = OuterIndex + (dk - lj_fVLVector
                                ) / (fj_fHLVector - lj_fVLVector);
                            dj = true;
                            break;
                        }
                    }

                    if (dj)
                    {
                        // A zero cosine at line 1139, or a zero source spacing, would divide by
                        // zero.
                        if (Math.Cos(dk + tilt) == 0 || deltaDepthSrcInv == 0)
                        {
                            break;
                        }

                        // Path length to the point along the steered line, measured from the
                        // source start depth. Example: pd = 50, beam angle 0, dk = 0 and tilt 0.1
                        // give 50 / cos(0.1) ≈ 50.25. With source start 0 and spacing 0.5, that is
                        // sample 100.5.
                        double distH = pd * cosB / Math.Cos(dk + tilt) - inDepthStartAtP5;
                        double inSamplePos = Math.Abs(distH / deltaDepthSrcInv);

                        if (inSamplePos <= this.m_srcSampleNum)
                        {
                            GetRadIndex_LN = ir;
                            this._mapHelper.m_samplePosMap[pBeam + ir] = (Single)inSamplePos;
                            this._mapHelper.m_beamPosMap[pBeam + ir] = (Single)ia;
                            // continue skips the final break, and any failure above falls through
                            // to it and ends the beam. The mapped samples therefore form one run
                            // from sample 0.
                            continue;
                        }
                    }
                    break;
                }

                // Fills every sample from the stopping point to the end with -1.
                for (; ir < this.m_dstSampleNum; ir++)
                {
                    this._mapHelper.m_samplePosMap[pBeam + ir] = -1;
                    this._mapHelper.m_beamPosMap[pBeam + ir] = -1;
                }
                GetRadIndex_LN++;

                m_nullList.Add(new NullList(ib, GetRadIndex_LN));
            }

            // Address one beam and one sample before the mapped point, with the fractions stored
            // in sixteenths.
            for (int ir = 0; ir < (this.m_dstBeamNum * this.m_dstSampleNum); ++ir)
            {
                Single bkim = this._mapHelper.m_beamPosMap[ir] - 1;
                Single skim = this._mapHelper.m_samplePosMap[ir] - 1;
                if (bkim > 0 && skim > 0 && bkim < (this.m_srcBeamNum - 3) && skim < (this.m_srcSampleNum - 3))
                {
                    _mapHelper.m_adressImg[ir] = ((int)bkim << 16) | (int)skim;
                    _mapHelper.m_factorImg[ir] = ((int)((bkim - (int)bkim) * 16) << 16) | (((int)((skim - (int)skim) * 16)));   //插值系数0~15↓1/16
                }
                else
                {
                    if (this._mapHelper.m_beamPosMap[ir] != -1 && this._mapHelper.m_samplePosMap[ir] != -1)
                    {
                        _mapHelper.m_adressImg[ir] = (0);
                    }
                    else
                    {
                        _mapHelper.m_adressImg[ir] = (-1);
                    }
                }
            }
        }
    }
}
