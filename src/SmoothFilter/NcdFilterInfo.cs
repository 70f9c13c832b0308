using System;
using Alsaren.ProcessUnits.DisplayLib.Common;

namespace Alsaren.ProcessUnits.DisplayLib.SmoothFilter
{
   /// <summary>
   /// One entry of the volume filter's pool of NCD speckle filters: the filter and whether a task
   /// may claim it. Claiming and releasing are done by the pool's owner under its lock.
   /// </summary>
   internal sealed class NcdFilterInfo : IDisposable
   {
      public NcdFilterInfo(IVspeckleNcdFilter ncdFilter, bool isFree)
      {
         NcdFilter = ncdFilter;
         IsFree = isFree;
      }

      public IVspeckleNcdFilter NcdFilter { get; }

      public bool IsFree { get; set; }

      /// <summary>Releases the filter's native handle.</summary>
      public void Dispose() { (NcdFilter as IDisposable)?.Dispose(); }
   }

   /// <summary>
   /// One entry of the volume filter's pool of VSpeckle1 filters: the filter and whether a task
   /// may claim it.
   /// </summary>
   internal sealed class VspeckleFilterInfo : IDisposable
   {
      public VspeckleFilterInfo(IVSpeckle1Filter vspeckle1Filter, bool isFree)
      {
         Vspeckle1Filter = vspeckle1Filter;
         IsFree = isFree;
      }

      public IVSpeckle1Filter Vspeckle1Filter { get; }

      public bool IsFree { get; set; }

      /// <summary>Releases the filter's native handle.</summary>
      public void Dispose() { (Vspeckle1Filter as IDisposable)?.Dispose(); }
   }
}
