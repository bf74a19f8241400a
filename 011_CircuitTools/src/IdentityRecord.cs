/*
 * Holds an id and name for an item and its parent.
 */
using System;

internal sealed class IdentityRecord
{
    private Guid id;
    private string name;
    private Guid parentId;
    private string parentName;

    public IdentityRecord()
    {
    }
}
