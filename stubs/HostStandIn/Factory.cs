// Stands in for the host's side of the library's start: the record the host hands to the
// factory (with its ImagePP) and the creator interfaces the factory implements.
using Alsaren.DataManager.GraphTransform;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Process;

namespace Alsaren.DataManager.Records
{
    /// <summary>What the factory reads of a record.</summary>
    public interface IRecord
    {
        ImagePP ImagePP { get; }
    }

    public partial class Record : IRecord
    {
    }
}

namespace Alsaren.DataManager.Process
{
    /// <summary>Makes process units by name.</summary>
    public interface IProcessUnitCreator
    {
        IProcessUnit CreateModule(string name, Records.IRecord record);
    }

    /// <summary>Makes the display look-up tables.</summary>
    public interface IImageLutCreator
    {
        ImagelutProxy CreateImagelutProxy(ImagePP ippRes);
    }
}
