/*
 * Holds one drawing entity's record as a mutable bag of values. The identifying pair is a drawing
 * id and an entity handle. The other values are a type name, nullable position, bounds, line
 * endpoint, length and block transform values, erase and virtual flags, and numbered and original
 * handle and drawing references. Every property is a plain get/set pair over its private field,
 * with no validation or change notification, so callers fill an instance member by member after
 * the parameterless constructor. Equality and hashing look only at DrawingId and EntityHandle, so
 * two instances matching on those two count as the same entity even when every other value
 * differs.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using System;

namespace jalnenex.workingdb
{
    public class EntityValidationTable
    {
        /// <summary>
        /// Part of the identity used by Equals and GetHashCode. It is a non-nullable Guid, so
        /// unlike the nullable drawing references further down it can never be null.
        /// </summary>
        private System.Guid drawingId;

        /// <summary>
        /// Second half of the identity. It is compared with string equality, which is ordinal and
        /// case-sensitive, so handles differing only in letter case count as different entities.
        /// </summary>
        private System.String entityHandle;

        /// <summary>
        /// Nullable, so null means no device value was supplied; it plays no part in equality.
        /// </summary>
        private System.Nullable<System.Guid> deviceId;

        private System.String entityType;

        /// <summary>
        /// Location and bounds coordinates are all nullable decimals, so a missing value stays null
        /// rather than becoming 0. Nothing here checks that MinX is at most MaxX or that the
        /// location lies inside the bounds.
        /// </summary>
        private System.Nullable<System.Decimal> locX;

        private System.Nullable<System.Decimal> locY;

        private System.Nullable<System.Decimal> minX;

        private System.Nullable<System.Decimal> minY;

        private System.Nullable<System.Decimal> maxX;

        private System.Nullable<System.Decimal> maxY;

        /// <summary>
        /// Plain bool that reads false until set, whereas IsVirtual and ResetIntersections are
        /// nullable and can also be null.
        /// </summary>
        private System.Boolean isErased;

        /// <summary>
        /// The numbered handle and drawing-id members are independent nullable values. Setting one
        /// of a pair neither sets nor checks the other, and none of them affects equality.
        /// </summary>
        private System.String entityHandle1;

        private System.String entityHandle2;

        private System.Nullable<System.Guid> drawingId1;

        private System.Nullable<System.Guid> drawingId2;

        /// <summary>
        /// Length and the start and end coordinates are stored as given. Length is not computed
        /// from the endpoints, so whoever sets them must keep them consistent.
        /// </summary>
        private System.Nullable<System.Decimal> length;

        private System.Nullable<System.Decimal> startPointX;

        private System.Nullable<System.Decimal> startPointY;

        private System.Nullable<System.Decimal> endPointX;

        private System.Nullable<System.Decimal> endPointY;

        private System.Nullable<System.Boolean> resetIntersections;

        private System.Nullable<System.Boolean> isVirtual;

        /// <summary>
        /// Rotation and scale are nullable decimals with no range check, so a null scale is
        /// distinct from a scale of 0 or 1.
        /// </summary>
        private System.Nullable<System.Decimal> blockRotation;

        private System.Nullable<System.Decimal> blockScale;

        /// <summary>
        /// OriginalEntityHandle and OriginalDrawingId are separate from the identity pair, so
        /// changing them never changes how an instance compares or hashes.
        /// </summary>
        private System.String originalEntityHandle;

        private System.Nullable<System.Guid> originalDrawingId;

        /// <summary>
        /// Leaves every member at its default: null for strings and nullable members, false for
        /// IsErased, and the default Guid for DrawingId.
        /// </summary>
        public EntityValidationTable()
        {
        }

        /// <summary>
        /// Changing DrawingId or EntityHandle after the instance is placed in a hash-based
        /// collection changes its hash code, and the entry can then no longer be found. Set both
        /// before adding the instance.
        /// </summary>
        public System.Guid DrawingId
        {
            get
            {
                return this.drawingId;
            }

            set
            {
                this.drawingId = value;
            }
        }

        public System.String EntityHandle
        {
            get
            {
                return this.entityHandle;
            }

            set
            {
                this.entityHandle = value;
            }
        }

        public System.Nullable<System.Guid> DeviceId
        {
            get
            {
                return this.deviceId;
            }

            set
            {
                this.deviceId = value;
            }
        }

        public System.String EntityType
        {
            get
            {
                return this.entityType;
            }

            set
            {
                this.entityType = value;
            }
        }

        public System.Nullable<System.Decimal> LocX
        {
            get
            {
                return this.locX;
            }

            set
            {
                this.locX = value;
            }
        }

        public System.Nullable<System.Decimal> LocY
        {
            get
            {
                return this.locY;
            }

            set
            {
                this.locY = value;
            }
        }

        public System.Nullable<System.Decimal> MinX
        {
            get
            {
                return this.minX;
            }

            set
            {
                this.minX = value;
            }
        }

        public System.Nullable<System.Decimal> MinY
        {
            get
            {
                return this.minY;
            }

            set
            {
                this.minY = value;
            }
        }

        public System.Nullable<System.Decimal> MaxX
        {
            get
            {
                return this.maxX;
            }

            set
            {
                this.maxX = value;
            }
        }

        public System.Nullable<System.Decimal> MaxY
        {
            get
            {
                return this.maxY;
            }

            set
            {
                this.maxY = value;
            }
        }

        public System.Boolean IsErased
        {
            get
            {
                return this.isErased;
            }

            set
            {
                this.isErased = value;
            }
        }

        public System.String EntityHandle1
        {
            get
            {
                return this.entityHandle1;
            }

            set
            {
                this.entityHandle1 = value;
            }
        }

        public System.String EntityHandle2
        {
            get
            {
                return this.entityHandle2;
            }

            set
            {
                this.entityHandle2 = value;
            }
        }

        public System.Nullable<System.Guid> DrawingId1
        {
            get
            {
                return this.drawingId1;
            }

            set
            {
                this.drawingId1 = value;
            }
        }

        public System.Nullable<System.Guid> DrawingId2
        {
            get
            {
                return this.drawingId2;
            }

            set
            {
                this.drawingId2 = value;
            }
        }

        public System.Nullable<System.Decimal> Length
        {
            get
            {
                return this.length;
            }

            set
            {
                this.length = value;
            }
        }

        public System.Nullable<System.Decimal> StartPointX
        {
            get
            {
                return this.startPointX;
            }

            set
            {
                this.startPointX = value;
            }
        }

        public System.Nullable<System.Decimal> StartPointY
        {
            get
            {
                return this.startPointY;
            }

            set
            {
                this.startPointY = value;
            }
        }

        public System.Nullable<System.Decimal> EndPointX
        {
            get
            {
                return this.endPointX;
            }

            set
            {
                this.endPointX = value;
            }
        }

        public System.Nullable<System.Decimal> EndPointY
        {
            get
            {
                return this.endPointY;
            }

            set
            {
                this.endPointY = value;
            }
        }

        public System.Nullable<System.Boolean> ResetIntersections
        {
            get
            {
                return this.resetIntersections;
            }

            set
            {
                this.resetIntersections = value;
            }
        }

        public System.Nullable<System.Boolean> IsVirtual
        {
            get
            {
                return this.isVirtual;
            }

            set
            {
                this.isVirtual = value;
            }
        }

        public System.Nullable<System.Decimal> BlockRotation
        {
            get
            {
                return this.blockRotation;
            }

            set
            {
                this.blockRotation = value;
            }
        }

        public System.Nullable<System.Decimal> BlockScale
        {
            get
            {
                return this.blockScale;
            }

            set
            {
                this.blockScale = value;
            }
        }

        public System.String OriginalEntityHandle
        {
            get
            {
                return this.originalEntityHandle;
            }

            set
            {
                this.originalEntityHandle = value;
            }
        }

        public System.Nullable<System.Guid> OriginalDrawingId
        {
            get
            {
                return this.originalDrawingId;
            }

            set
            {
                this.originalDrawingId = value;
            }
        }

        /// <summary>
        /// Compares by key only. It returns false for null or a non-matching type, then requires an
        /// equal DrawingId and an equal EntityHandle; all other members are ignored.
        /// </summary>
        public override bool Equals(object obj)
        {
            // The as cast yields null both for null and for unrelated types, and the next check
            // turns that into false. Instances of a derived class still pass the cast.
            var other = obj as EntityValidationTable;
            if (other == null)
                return false;
            // object.Equals boxes both Guids and uses Guid value equality, so two separately
            // created but identical ids match.
            if (!object.Equals(this.DrawingId, other.DrawingId))
                return false;
            // object.Equals returns true when both handles are null, false when only one is, and
            // otherwise uses string equality.
            if (!object.Equals(this.EntityHandle, other.EntityHandle))
                return false;
            return true;
        }

        /// <summary>
        /// Uses the same two members as Equals, so equal instances always produce equal hashes, as
        /// hash-based collections require.
        /// </summary>
        public override int GetHashCode()
        {
            int h = 91;
            // Mixes the DrawingId hash into a seed of 91. For example, if DrawingId hashed to 9
            // and EntityHandle to 4, h becomes 100 here and then 100 * 7 + 4 = 704 on the next
            // line.
            h = h + this.DrawingId.GetHashCode();
            // EntityHandle must be non-null at this point because its GetHashCode is called
            // directly. In the default unchecked context the multiply and add wrap around on
            // overflow rather than throwing.
            h = h * 7 + this.EntityHandle.GetHashCode();
            return h;
        }
    }
}
