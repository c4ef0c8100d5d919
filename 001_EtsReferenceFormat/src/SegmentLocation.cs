/*
 * Builds a value identity for a memory segment. Each factory fixes the Space, the numeric
 * coordinates, a Key and a FileStem, and equality, hashing and ToString use the Key alone,
 * ordinally. FromEts maps ETSAPI coordinates to the four plain spaces when the extra coordinates
 * are neutral; otherwise it spells a generic "ets:" key carrying all six coordinates. FromEtstoMac
 * accepts only the four plain space names. Keys show offsets in decimal, while file stems show
 * them as at least eight uppercase hex digits, both culture-invariant.
 */
using System;
using System.Globalization;

namespace EtsReference.Format;

/// <summary>
/// The stable identity of a memory segment: the address space, the interface
/// object, the property and the offset, with a key and a file stem spelled
/// from them.  <see cref="FromEtstoMac"/> maps the spaces an EtsToMac segment
/// names.
/// </summary>
public sealed class SegmentLocation : IEquatable<SegmentLocation>
{
    /// <summary>
    /// The constructor is private, so every instance comes from a factory and its Key matches its
    /// coordinates.
    /// </summary>
    private SegmentLocation(string space, int objectIndex, int propertyId, long offset, string key, string fileStem)
    {
        Space = space;
        ObjectIndex = objectIndex;
        PropertyId = propertyId;
        Offset = offset;
        Key = key;
        FileStem = fileStem;
    }

    public string Space { get; }
    public int ObjectIndex { get; }
    public int PropertyId { get; }
    public long Offset { get; }
    public string Key { get; }
    public string FileStem { get; }

    public bool IsRelativeMemory => Space == "relative-memory";

    public static SegmentLocation RelativeMemory(int objectIndex, long offset)
    {
        // PropertyId is fixed at 7. Example: object 4, offset 256 gives key
        // "relative-memory/obj4/+256" and stem "relative-obj4-00000100".
        return new SegmentLocation("relative-memory", objectIndex, 7, offset,
            Invariant($"relative-memory/obj{objectIndex}/+{offset}"),
            Invariant($"relative-obj{objectIndex}-{Hex8(offset)}"));
    }

    public static SegmentLocation Property(int objectIndex, int propertyId, long offset)
    {
        return new SegmentLocation("property", objectIndex, propertyId, offset,
            Invariant($"property/obj{objectIndex}/pid{propertyId}/+{offset}"),
            Invariant($"property-obj{objectIndex}-pid{propertyId}-{Hex8(offset)}"));
    }

    public static SegmentLocation Memory(bool user, long address)
    {
        var space = user ? "user-memory" : "standard-memory";
        // Memory segments carry ObjectIndex and PropertyId 0. Example: user memory at 4096 gives
        // "user-memory/+4096" and "user-00001000".
        return new SegmentLocation(space, 0, 0, address, Invariant($"{space}/+{address}"), Invariant($"{(user ? "user" : "standard")}-{Hex8(address)}"));
    }

    /// <summary>A property segment that names the object by its type and occurrence.</summary>
    public static SegmentLocation PropertyByObjectType(int objectType, int occurrence, int propertyId, long offset)
    {
        // The object type is stored in ObjectIndex. The occurrence lives only in the key and stem
        // and is not exposed as a property.
        return new SegmentLocation("ets:Property", objectType, propertyId, offset,
            Invariant($"ets:Property/ref{objectType}/occ{occurrence}/pid{propertyId}/+{offset}/ptr0"),
            Invariant($"property-type{objectType}-occ{occurrence}-pid{propertyId}-{Hex8(offset)}"));
    }

    /// <summary>An application-program property, keyed by its place after the first application object.</summary>
    public static SegmentLocation ApplicationProperty(int objectIndex, int firstAppObjectIndex, int propertyId, long offset)
    {
        // The key uses the relative reference and the stem the absolute index. So (7, 5) and (6,
        // 4) both key as ref2 and compare equal, although their FileStems differ.
        var reference = objectIndex - firstAppObjectIndex;
        return new SegmentLocation("ets:AppProperty", reference, propertyId, offset,
            Invariant($"ets:AppProperty/ref{reference}/occ0/pid{propertyId}/+{offset}/ptr0"),
            Invariant($"property-obj{objectIndex}-pid{propertyId}-{Hex8(offset)}"));
    }

    /// <summary>From the ETSAPI coordinates, in whichever space they name.</summary>
    public static SegmentLocation FromEts(string addressSpace, int interfaceObjectRef, int occurrence, int propertyId, long startAddress, long ptrResource)
    {
        switch (addressSpace)
        {
            case "RelativeMemory":
                // Relative memory maps to the plain form only for PID 7 with no occurrence or
                // pointer; anything else falls through to the generic form.
                if (propertyId == 7 && occurrence == 0 && ptrResource == 0)
                    return RelativeMemory(interfaceObjectRef, startAddress);
                break;
            case "SystemProperty":
                if (occurrence == 0 && ptrResource == 0)
                    return Property(interfaceObjectRef, propertyId, startAddress);
                break;
            case "StandardMemory":
                if (interfaceObjectRef == 0 && occurrence == 0 && ptrResource == 0)
                    return Memory(false, startAddress);
                break;
            case "UserMemory":
                if (interfaceObjectRef == 0 && occurrence == 0 && ptrResource == 0)
                    return Memory(true, startAddress);
                break;
        }
        // Reached when no case matched or the space is unknown. Space and Key keep the name as
        // given, and only the stem is lowercased.
        var safe = addressSpace.ToLowerInvariant();
        return new SegmentLocation("ets:" + addressSpace, interfaceObjectRef, propertyId, startAddress,
            Invariant($"ets:{addressSpace}/ref{interfaceObjectRef}/occ{occurrence}/pid{propertyId}/+{startAddress}/ptr{ptrResource}"),
            Invariant($"ets-{safe}-ref{interfaceObjectRef}-occ{occurrence}-pid{propertyId}-{Hex8(startAddress)}-ptr{ptrResource}"));
    }

    /// <summary>
    /// From an EtsToMac segment — <c>relative-memory</c>, <c>property</c>,
    /// <c>standard-memory</c> or <c>user-memory</c>.
    /// </summary>
    public static SegmentLocation FromEtstoMac(string space, int objectIndex, int propertyId, long offsetOrAddress)
    {
        switch (space)
        {
            case "relative-memory": return RelativeMemory(objectIndex, offsetOrAddress);
            case "property": return Property(objectIndex, propertyId, offsetOrAddress);
            case "standard-memory": return Memory(false, offsetOrAddress);
            case "user-memory": return Memory(true, offsetOrAddress);
            // An unknown space throws FormatException, with the offending name in the message.
            default: throw new FormatException("Unknown ETStoMac segment space '" + space + "'.");
        }
    }

    /// <summary>The classification of the segment, from the space and the property.</summary>
    public string Classification
    {
        get
        {
            // Only relative-memory objects 1 to 5 get a table name. The "ets:" spaces and user
            // memory always end as "Other".
            if (Space == "relative-memory")
            {
                switch (ObjectIndex)
                {
                    case 1: return "Address Table";
                    case 2: return "Association Table";
                    case 3: return "Group Object Table";
                    case 4: return "Application Program";
                    case 5: return "PEI Program";
                }
            }
            // PID 27 is singled out only in the plain property space.
            if (Space == "property" && PropertyId == 27) return "Download Stamp (PID 27)";
            if (Space == "standard-memory") return "Absolute Memory";
            return "Other";
        }
    }

    /// <summary>
    /// Equality and hashing both use the ordinal Key, so they stay consistent for hashed
    /// collections.
    /// </summary>
    public bool Equals(SegmentLocation? other) => other is not null && string.Equals(Key, other.Key, StringComparison.Ordinal);
    public override bool Equals(object? obj) => Equals(obj as SegmentLocation);
    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Key);
    public override string ToString() => Key;

    /// <summary>
    /// "X8" pads to at least eight digits. Larger values print more digits, so stems are not
    /// fixed-width.
    /// </summary>
    private static string Hex8(long value) => value.ToString("X8", CultureInfo.InvariantCulture);
    private static string Invariant(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);
}
