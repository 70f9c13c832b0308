using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Records;
using Alsaren.ProcessUnits.DisplayLib;

namespace DisplayLib.Tests
{
    /// <summary>Units made as the host makes them: by name, through the factory, for a record holding the ImagePP.</summary>
    internal static class Made
    {
        public static T Unit<T>(string name, ImagePP imagePP = null, Record record = null) where T : IProcessUnit
        {
            record ??= new Record();
            record.ImagePP = imagePP ?? new ImagePP();
            return (T)ProcessModuleFactory.Instance.CreateModule(name, record);
        }

        /// <summary>A record of the depth version, which picks the compounding implementation.</summary>
        public static Record OfDepthVersion(int version)
        {
            var record = new Record();
            record.SetParameter(RecordParams.V1DepthVersion, version);
            return record;
        }
    }
}
