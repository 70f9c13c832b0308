using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.ParameterGroup;

namespace Alsaren.ProcessUnits.DisplayLib.SWEI
{
	/// <summary>
	/// Shear-wave elastography settings. Units follow the field comments: mm, m/s, Hz and MHz.
	/// </summary>
	internal struct SWEAlgParam
	{
		public int noSamples;		//size of each packet
		public int noBeams;		//number of acquisition lines
		public int noPackets;		//number of transmits
		/// <summary>
		/// Receive lines per transmit.
		/// </summary>
		public int mla;				//multi line acquisition
		public int sampleRate;
		public int xcorrBeamInterval;
		public int m_smoothLevel;
		public bool isLinear;				//parallel lines
		public float roc;					//radius of curvature		
		public float roiWidth;				//width of the ROI window (in mm)
		public float roiStart;				//Start of the ROI window (in mm) (since image not yet centered)
		public float roiEnd;				//End of the ROI window (in mm)
		public float roiCenter;				//Center of the ROI window (in mm)
		public float soundVel;				//speed of mechanical pulse propagation (m/s)
		public float prf;					//pulse repetition rate or frequency (Hz)
		public float freq;					//transmit frequency - float(MHz)
		public int DispBeams;						//number of usable lines in the 2D image (imvHeight)
		/// <summary>
		/// Push-pulse settings are carried along with the ROI.
		/// </summary>
		public PushSetting pushParams;

		/// <summary>
		/// roiIndex selects among the roiNum sub-ROIs. overlapRate gives how much they overlap.
		/// </summary>
		public int roiNum;
		public int overlapRate;
		public int roiIndex;
		public float sampleFreq;
	};
}
