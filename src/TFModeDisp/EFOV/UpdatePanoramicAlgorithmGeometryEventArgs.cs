/*
 * Event data carrying the largest image width and height in millimetres, used to update the
 * panoramic algorithm's geometry; both values are set once in the constructor and read-only
 * afterwards.
 */
using System;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.GraphTransform;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Processing;
using Alsaren.DataManager.Records;
using Alsaren.DataManager.Render;
using Alsaren.DataManager.Utilities;
using Alsaren.DataTypes;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.DataTypes;
using Alsaren.ProcessUnits.DisplayLib.TFModeDisp.EFOV;

namespace Alsaren.ProcessUnits.DisplayLib.TFModeDisp.EFOV
{
    class UpdatePanoramicAlgorithmGeometryEventArgs : EventArgs
    {
        public int MaxImageHeightInMM { get; private set; }
        public int MaxImageWidthInMM { get; private set; }

        /// <summary>
        /// Takes width before height, the reverse of the order in which the properties are
        /// declared.
        /// </summary>
        public UpdatePanoramicAlgorithmGeometryEventArgs(int maxImageWidthInMM, int maxImageHeightInMM)
        {
            this.MaxImageWidthInMM = maxImageWidthInMM;
            this.MaxImageHeightInMM = maxImageHeightInMM;
        }
    }
}
