/*
 * Filters a face dictionary by face type or by group id, always returning a new dictionary with
 * the same keys, so the caller's dictionary is not modified. A null or empty type list, or group
 * -1, returns a full copy.
 */
using GalneVio.Core.FaceNodes.Enums;

namespace GalneVio.Core.FaceNodes;

internal static class FaceNodeExtensions
{
    public static Dictionary<int, FaceNode> FilterByFaceType(this Dictionary<int, FaceNode> sheetAsFaceNode,
        List<FaceType> filterFaceTypes)
    {
        if (filterFaceTypes == null || filterFaceTypes.Count == 0)
        {
            return new Dictionary<int, FaceNode>(sheetAsFaceNode);
        }

        // Keeps the entries whose face type appears in the list; repeated types in the list have
        // no effect.
        return (from d in sheetAsFaceNode
            where filterFaceTypes.Contains(d.Value.GetFaceType())
            select d).ToDictionary(d => d.Key, d => d.Value);
    }

    public static Dictionary<int, FaceNode> FilterByGroupId(this Dictionary<int, FaceNode> sheetAsFaceNode, int filterByGroup)
    {
        // Only groups 0 and 1, or -1 for all, are accepted; e.g. 2 throws
        // ArgumentOutOfRangeException.
        if (filterByGroup is not (0 or 1 or -1))
        {
            throw new ArgumentOutOfRangeException(global::App.Resources.StringTable.GetCachedString371(),
                string.Format(global::App.Resources.StringTable.GetCachedString372(), filterByGroup));
        }

        if (filterByGroup == -1)
        {
            return new Dictionary<int, FaceNode>(sheetAsFaceNode);
        }

        return (from d in sheetAsFaceNode
            where d.Value.GetGroupId() == filterByGroup
            select d).ToDictionary(d => d.Key, d => d.Value);
    }
}
