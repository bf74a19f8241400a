using System;
using System.Collections.Generic;
using System.Linq;
using jalnenex.workingdb;

namespace zalrora.UI;

/// <summary>
/// Branch-number resolution for the edit-mode tree (Story 6.5).
///
/// <para>Locked branches keep their number; unlocked branches that clash with a number already in use are
/// moved to the next free number — locked devices are never the ones renumbered. Devices without a number
/// of their own take the number of their nearest numbered sibling, or a fresh free number.</para>
/// </summary>
public static class BranchNumbering
{
    /// <summary>
    /// Null and non-positive entries are ignored, so the answer is at least 1; for used {1, 2, 4,
    /// null, 0} it returns 3.
    /// </summary>
    public static int NextFreeBranchNo(IEnumerable<int?> used)
    {
        var taken = new HashSet<int>(used.Where(n => n.HasValue && n.Value > 0).Select(n => n!.Value));
        var n = 1;
        while (taken.Contains(n)) n++;
        return n;
    }

    /// <summary>
    /// Assigns branch numbers from a tree of nodes. Returns a map of
    /// CircuitDeviceId → BranchNo. Devices in locked branches keep their number;
    /// unlocked branch numbers that are already taken are moved to the next free number.
    /// </summary>
    public static Dictionary<Guid, int> Assign(IEnumerable<CircuitDeviceNode> roots)
    {
        var result = new Dictionary<Guid, int>();
        var roots_list = roots?.ToList() ?? new List<CircuitDeviceNode>();
        if (roots_list.Count == 0) return result;

        // Kept per parent, so a number taken under one parent is only skipped under that same
        // parent.
        var usedByParent = new Dictionary<Guid, HashSet<int>>();
        var allNodes = CircuitDeviceTreeBuilder.Flatten(roots_list).ToList();

        // First, collect locked branch numbers
        foreach (var parent in allNodes)
        {
            if (parent.Children.Count == 0) continue;
            var parentId = parent.Device.CircuitDeviceId;
            if (!usedByParent.TryGetValue(parentId, out var usedNumbers)) usedByParent[parentId] = usedNumbers = new HashSet<int>();

            // Locked children sharing a number are grouped so the whole branch keeps that number
            // and counts as used before any unlocked branch is placed.
            foreach (var group in parent.Children
                         .Where(c => c.Parent?.Device.CircuitDeviceId == parentId && c.IsBranchNoLocked && c.LockedBranchNo.HasValue)
                         .GroupBy(c => c.LockedBranchNo!.Value))
            {
                usedNumbers.Add(group.Key);
                foreach (var child in group)
                {
                    result[child.Device.CircuitDeviceId] = group.Key;
                }
            }
        }

        // Then, process unlocked branches, renumbering duplicates
        foreach (var parent in allNodes)
        {
            if (parent.Children.Count == 0) continue;
            var parentId = parent.Device.CircuitDeviceId;
            if (!usedByParent.TryGetValue(parentId, out var usedNumbers)) usedByParent[parentId] = usedNumbers = new HashSet<int>();

            // Only direct children of this parent that take part in numbering, kept in child
            // order, which the neighbour search below depends on.
            var members = parent.Children.Where(c => c.Parent == parent && ParticipatesInBranchNumbering(c)).ToList();
            if (members.Count == 0) continue;

            // Unlocked branches keep their stored number unless it is already taken
            foreach (var group in members
                         .Where(c => !c.IsBranchNoLocked && c.Device.BranchCircuitDeviceId == parentId)
                         .GroupBy(c => c.Device.BranchNo ?? 0))
            {
                // Example: if 2 is locked and an unlocked branch stores 2, it moves to 3, unless 3
                // is also taken.
                var baseNo = group.Key > 0 ? group.Key : 1;
                // Find next free number if base is already taken
                while (usedNumbers.Contains(baseNo)) baseNo++;
                usedNumbers.Add(baseNo);

                foreach (var branch in group)
                {
                    result[branch.Device.CircuitDeviceId] = baseNo;
                }
            }

            // Remaining devices take the number of their nearest numbered sibling, looking forward first
            for (var i = 0; i < members.Count; i++)
            {
                var member = members[i];
                if (result.ContainsKey(member.Device.CircuitDeviceId)) continue;

                CircuitDeviceNode? neighbour = null;
                // The following siblings are searched before the earlier ones, so a device joins
                // the next numbered branch in order when there is one.
                for (var k = i + 1; k < members.Count && neighbour == null; k++)
                {
                    if (result.ContainsKey(members[k].Device.CircuitDeviceId)) neighbour = members[k];
                }
                for (var k = i - 1; k >= 0 && neighbour == null; k--)
                {
                    if (result.ContainsKey(members[k].Device.CircuitDeviceId)) neighbour = members[k];
                }

                int number;
                if (neighbour != null)
                {
                    number = result[neighbour.Device.CircuitDeviceId];
                    // The device takes on the neighbour's lock state, so pinning or unpinning that
                    // branch later also covers this device.
                    member.IsBranchNoLocked = neighbour.IsBranchNoLocked;
                    member.LockedBranchNo = neighbour.IsBranchNoLocked ? number : null;
                }
                else
                {
                    // With no numbered sibling it gets its own fresh number, and that number is
                    // reserved for later branches.
                    number = 1;
                    while (usedNumbers.Contains(number)) number++;
                    usedNumbers.Add(number);
                    member.IsBranchNoLocked = false;
                    member.LockedBranchNo = null;
                }

                result[member.Device.CircuitDeviceId] = number;
            }
        }

        // Populate EffectiveBranchNo on nodes
        foreach (var node in allNodes)
        {
            // Origin nodes and devices outside branch numbering never show a number, even if one
            // was assigned.
            if (node.IsOrigin || !ParticipatesInBranchNumbering(node))
            {
                node.EffectiveBranchNo = null;
            }
            else
            {
                node.EffectiveBranchNo = result.TryGetValue(node.Device.CircuitDeviceId, out var n) ? n : null;
            }
        }

        return result;
    }

    /// <summary>Check if a device participates in branch numbering (is a sibling under an active-line parent).</summary>
    public static bool ParticipatesInBranchNumbering(CircuitDeviceNode node)
    {
        // Children of an origin take part only when they lie on the origin branch; root nodes
        // never do.
        return node.Parent != null && (!node.Parent.IsOrigin || node.IsOnOriginBranch);
    }

    /// <summary>Get the devices in the same container that share this device's branch.</summary>
    public static List<CircuitDeviceNode> BranchMembers(CircuitDeviceNode node)
    {
        if (node?.Parent == null || !ParticipatesInBranchNumbering(node)) return new List<CircuitDeviceNode>();
        // Membership is based on EffectiveBranchNo, so it reflects the last Assign run.
        return node.Parent.Children.Where(c => ParticipatesInBranchNumbering(c) && c.EffectiveBranchNo == node.EffectiveBranchNo).ToList();
    }

    /// <summary>Pin a branch number on a device and the other members of its branch (explicit).</summary>
    public static bool TryPinBranch(CircuitDeviceNode node, int? number, out string? refusal)
    {
        refusal = null;

        var members = BranchMembers(node);
        if (members.Count == 0)
        {
            refusal = "Device does not participate in branch numbering.";
            return false;
        }

        // Unlock
        if (!number.HasValue || number.Value <= 0)
        {
            foreach (var m in members)
            {
                m.IsBranchNoLocked = false;
                m.LockedBranchNo = null;
            }
            return true;
        }

        // Validate: cannot lock on a switch
        var containerId = node.Parent!.Device.CircuitDeviceId;
        // Refused only when every member is a switch; a mixed branch can still be locked.
        if (members.All(c => c.Device.IsSwitch))
        {
            refusal = "Cannot lock a branch number on a switch.";
            return false;
        }

        // Check for collision with other branches in container
        var otherLocked = new HashSet<Guid>(members.Select(m => m.Device.CircuitDeviceId));
        // Only locked numbers of other branches count as collisions; an unlocked branch with the
        // same number is moved on the next Assign.
        var collision = node.Parent.Children.FirstOrDefault(c =>
            ParticipatesInBranchNumbering(c) &&
            !otherLocked.Contains(c.Device.CircuitDeviceId) &&
            c.LockedBranchNo == number.Value);
        if (collision != null)
        {
            refusal = $"Branch number {number.Value} already used in this container. Rename other (unlocked) branch or choose another number.";
            return false;
        }

        // Lock all members to this number
        foreach (var m in members)
        {
            m.IsBranchNoLocked = true;
            m.LockedBranchNo = number.Value;
        }
        return true;
    }

    /// <summary>Apply assigned branch numbers to device model objects.</summary>
    public static Dictionary<Guid, int> ApplyToDevices(IEnumerable<CircuitDeviceNode> roots)
    {
        var rs = roots?.ToList() ?? new List<CircuitDeviceNode>();
        // Assign also sets the lock state on nodes that inherited it, and that state is read
        // below.
        var assigned = Assign(rs);

        var seq = 0;
        foreach (var node in CircuitDeviceTreeBuilder.Flatten(rs))
        {
            var d = node.Device;
            if (d.IsOrigin) continue;

            // MasterSequence counts non-origin devices in flatten order, starting at 1.
            seq++;
            d.MasterSequence = seq;

            if (ParticipatesInBranchNumbering(node))
            {
                d.BranchCircuitDeviceId = node.Parent!.Device.CircuitDeviceId;
                // Falls back to 1 when Assign gave the device no number.
                d.BranchNo = assigned.TryGetValue(d.CircuitDeviceId, out var n) ? n : 1;
                // An unlocked branch is stored as null, not false.
                d.BranchNoLocked = node.IsBranchNoLocked ? true : null;
            }
            else
            {
                d.BranchCircuitDeviceId = null;
                d.BranchNo = null;
                d.BranchNoLocked = null;
            }
        }

        return assigned;
    }
}
