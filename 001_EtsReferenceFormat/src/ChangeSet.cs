using System;
using System.Collections.Generic;
using System.Globalization;

namespace EtsReference.Format;

/// <summary>
/// The intent document the tool applies: a versioned description of the structural and configuration
/// edits to make, bound to the exact project by its SHA-256.
/// </summary>
[Serializable]
public sealed class ChangeSet
{
    /// <summary>The change-set wire format this build understands.</summary>
    public const string FormatName = "etstomac-change-set/1";

    /// <summary>The input role under which a change set is recorded in the package context.</summary>
    public const string InputRole = "change-set";

    /// <summary>
    /// Copied unchanged into the "changeSet" object of apply-result.json.
    /// </summary>
    public string? Format { get; set; }
    /// <summary>SHA-256 of the exact project file this change set was authored against.</summary>
    public string? ProjectSha256 { get; set; }
    /// <summary>
    /// Not written to apply-result.json by ApplyResultWriter.
    /// </summary>
    public string? SourceName { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// Only the count of operations reaches the "changeSet" summary. Per-operation details come
    /// from the observation's records instead.
    /// </summary>
    public List<ChangeOperation> Operations { get; set; } = new List<ChangeOperation>();
    /// <summary>Source members deliberately outside this format.</summary>
    public List<string> IgnoredMembers { get; set; } = new List<string>();
    /// <summary>Human notes carried into the result; never interpreted.</summary>
    public List<string> Notes { get; set; } = new List<string>();
}

/// <summary>
/// One operation in a change set.
/// </summary>
[Serializable]
public sealed class ChangeOperation
{
    // --- the catalogue of operations (change-set/1) ---
    /// <summary>
    /// Sets one parameter's value, addressed by <see cref="ParameterRef"/> (optionally scoped by
    /// <see cref="ModuleInstance"/>) or directly by <see cref="ParameterInstance"/>.
    /// </summary>
    public const string SetParameter = "set-parameter";
    /// <summary>Resets a parameter to its ETS default.</summary>
    public const string ResetParameter = "reset-parameter";
    /// <summary>
    /// Adds a group address, with optional <see cref="Name"/>, <see cref="Range"/>,
    /// <see cref="Description"/> and <see cref="DatapointType"/>.
    /// </summary>
    public const string CreateGroupAddress = "create-group-address";
    /// <summary><see cref="GroupAddressId"/> gets <see cref="Name"/>.</summary>
    public const string RenameGroupAddress = "rename-group-address";
    /// <summary>
    /// Deletes the group address <see cref="GroupAddressId"/>.
    /// </summary>
    public const string DeleteGroupAddress = "delete-group-address";
    /// <summary>
    /// Moves the group address <see cref="GroupAddressId"/> to <see cref="NewAddress"/> / <see cref="NewAddressValue"/>.
    /// </summary>
    public const string MoveGroupAddress = "move-group-address";
    /// <summary>
    /// Links the group address <see cref="Address"/> to the communication object identified by
    /// <see cref="ComObjectInstance"/>, <see cref="ComObjectRef"/> or <see cref="ComObjectNumber"/>.
    /// </summary>
    public const string Link = "link";
    /// <summary>Removes the group address link identified by <see cref="Address"/> from that object.</summary>
    public const string Unlink = "unlink";
    /// <summary>
    /// Sets the sending group address of the object.
    /// </summary>
    public const string SetSendingAddress = "set-sending-address";
    /// <summary>
    /// Writes the explicitly specified communication-object flags of the object (<see cref="Flags"/>).
    /// </summary>
    public const string SetFlags = "set-flags";
    /// <summary>
    /// Sets the communication object's priority (<see cref="Priority"/>, from <see cref="Priorities"/>).
    /// </summary>
    public const string SetPriority = "set-priority";

    /// <summary>The priorities an object may carry.</summary>
    public static readonly IReadOnlyList<string> Priorities = new[] { "low", "high", "alert" };

    /// <summary>
    /// Matching is ordinal and case-sensitive, so "Set-Parameter" is not a known operation.
    /// </summary>
    internal static readonly HashSet<string> Known = new HashSet<string>(StringComparer.Ordinal)
    {
        SetParameter, ResetParameter, CreateGroupAddress, RenameGroupAddress, DeleteGroupAddress,
        MoveGroupAddress, Link, Unlink, SetSendingAddress, SetFlags, SetPriority,
    };

    /// <summary>
    /// The communication-object flags and the property each one is written through.
    /// </summary>
    public static readonly IReadOnlyList<KeyValuePair<string, string>> FlagProperties = new[]
    {
        new KeyValuePair<string, string>("communication", "CommunicationFlag"),
        new KeyValuePair<string, string>("read", "ReadFlag"),
        new KeyValuePair<string, string>("write", "WriteFlag"),
        new KeyValuePair<string, string>("transmit", "TransmitFlag"),
        new KeyValuePair<string, string>("update", "UpdateFlag"),
        new KeyValuePair<string, string>("readOnInit", "ReadOnInitFlag"),
    };

    /// <summary>Position in the change set.</summary>
    public int Index { get; set; }
    /// <summary>
    /// The normalized operation name checked against Known. SourceOp keeps the spelling the author
    /// used.
    /// </summary>
    public string Op { get; set; } = string.Empty;
    /// <summary>Optional caller-chosen identifier used when relating an operation to its accounting entry.</summary>
    public string? Id { get; set; }
    /// <summary>The operation name as given in the source.</summary>
    public string? SourceOp { get; set; }
    /// <summary>
    /// An empty or null Op is never known. HashSet.Contains accepts null and returns false.
    /// </summary>
    public bool IsKnown => Known.Contains(Op);
    /// <summary>Optional device identifier.</summary>
    public string? Device { get; set; }
    /// <summary>Parameter reference identifier.</summary>
    public string? ParameterRef { get; set; }
    /// <summary>Exact parameter instance identifier.</summary>
    public string? ParameterInstance { get; set; }
    /// <summary>The literal value text for set-parameter.</summary>
    public string? Value { get; set; }
    /// <summary>Group address as its friendly string.</summary>
    public string? Address { get; set; }
    /// <summary>The group address's integer value.</summary>
    public int? AddressValue { get; set; }
    /// <summary>Group address identifier (rename, delete, move).</summary>
    public string? GroupAddressId { get; set; }
    /// <summary>The new friendly string for move-group-address.</summary>
    public string? NewAddress { get; set; }
    /// <summary>Group address's new integer value for move.</summary>
    public int? NewAddressValue { get; set; }
    /// <summary>Name for rename / create.</summary>
    public string? Name { get; set; }
    /// <summary>Communication object reference identifier.</summary>
    public string? ComObjectRef { get; set; }
    /// <summary>Communication object instance identifier.</summary>
    public string? ComObjectInstance { get; set; }
    /// <summary>Communication object number.</summary>
    public int? ComObjectNumber { get; set; }
    /// <summary>Set (true) or clear (false) the sending flag.</summary>
    public bool? Send { get; set; }
    /// <summary>low / high / alert (<see cref="Priorities"/>).</summary>
    public string? Priority { get; set; }
    /// <summary>Range text for create-group-address.</summary>
    public string? Range { get; set; }
    /// <summary>Optional <c>DPST-v-s</c> datapoint type text for create-group-address.</summary>
    public string? DatapointType { get; set; }
    /// <summary>Optional central flag for create-group-address.</summary>
    public bool? Central { get; set; }
    /// <summary>Optional unfiltered flag for create-group-address.</summary>
    public bool? Unfiltered { get; set; }
    /// <summary>Optional address description for create-group-address.</summary>
    public string? Description { get; set; }
    /// <summary>Optional author comment for the operation.</summary>
    public string? Comment { get; set; }
    /// <summary>The explicitly specified flags for set-flags (catalogue: <see cref="FlagProperties"/>).</summary>
    public List<KeyValuePair<string, bool>> Flags { get; set; } = new List<KeyValuePair<string, bool>>();
    /// <summary>Members of this operation that are deliberately outside this format.</summary>
    public List<string> IgnoredMembers { get; set; } = new List<string>();

    /// <summary>
    /// The operation's target addressing as one string for diagnostics and the apply result
    /// (what the author wrote).
    /// </summary>
    public string Target
    {
        // At most one parameter form and one object form appear, picked by precedence: instance
        // before reference, and for objects, instance, then reference, then number.
        get
        {
            var parts = new List<string>();
            // Example: Device "1.1.5", ComObjectNumber 3 and Address "1/2/3" give "1.1.5 object 3
            // 1/2/3". If nothing is set, the result is an empty string.
            if (Device is not null)
            {
                parts.Add(Device);
            }
            if (ParameterInstance is not null)
            {
                parts.Add(ParameterInstance);
            }
            else if (ParameterRef is not null)
            {
                // The module scope is shown only for a reference. An instance identifier already
                // pins the parameter.
                parts.Add(ParameterRef + (ModuleInstance is null ? string.Empty : " in " + ModuleInstance));
            }
            if (ComObjectInstance is not null)
            {
                parts.Add(ComObjectInstance);
            }
            else if (ComObjectRef is not null)
            {
                parts.Add(ComObjectRef);
            }
            else if (ComObjectNumber is not null)
            {
                // Invariant formatting keeps the target text the same on every machine, because it
                // is written into apply-result.json.
                parts.Add("object " + ComObjectNumber.Value.ToString(CultureInfo.InvariantCulture));
            }
            if (Address is not null)
            {
                parts.Add(Address);
            }
            // A move shows both ends, e.g. "1/2/3 -> 1/2/4", when both addresses are given.
            if (NewAddress is not null)
            {
                parts.Add("-> " + NewAddress);
            }
            return string.Join(" ", parts);
        }
    }

    /// <summary>Module instance scope (disambiguation when a parameter reference recurs).</summary>
    public string? ModuleInstance { get; set; }
    /// <summary>Validation error recorded for this operation.</summary>
    public string? ParseError { get; set; }
}

/// <summary>Signals a change set the tool cannot interpret; the message is the user-facing diagnostic.</summary>
public sealed class ChangeSetException : Exception
{
    /// <summary>Creates an exception carrying the user-facing diagnostic.</summary>
    public ChangeSetException(string message)
        : base(message)
    {
    }
}
