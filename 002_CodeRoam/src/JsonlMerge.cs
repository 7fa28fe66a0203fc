using System;

namespace CodeRoam
{
    // SKELETON: owned by the Vault/JsonlMerge helper.
    public static class JsonlMerge
    {
        public static MergeOutcome Merge(string localPath, string remotePath, string mergedPath, long maxBytes) { throw new NotImplementedException(); }
    }
}
