using System.Collections.Generic;

namespace CalteTo
{
    // What a patch will do, worked out in full before anything is downloaded.
    sealed class PatchPlan
    {
        public GameManifest Manifest;
        public readonly List<ManifestFile> Need = new List<ManifestFile>();   // must end up on disk
        public readonly List<ManifestFile> Fetch = new List<ManifestFile>();  // actually downloaded
        public readonly List<string> Delete = new List<string>();             // local files the build drops
        public long FetchBytes;
        public bool Exact = true;
    }

    // What a patch is going to cost, worked out before anything is downloaded.
    sealed class PatchEstimate
    {
        public int Files;
        public long Bytes;
        public bool Exact;
        public bool UseZip;
    }
}
