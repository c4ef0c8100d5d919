/*
 * Turns the JSON bytes of a change set into a ChangeSet whose Operations list holds one
 * ChangeOperation per array element, and accepts many spellings for member and operation names.
 * Read parses the document, walks its top-level members, checks the format and the project hash,
 * and then hands each array element to ReadOperation. ReadOperation maps each member through the
 * normalized alias table and gathers problems in a list instead of throwing. It then resolves the
 * op, parses addresses with GroupAddressText and asks Missing for that op's required members,
 * joining all problems into ParseError. Only whole-document faults raise ChangeSetException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace EtsReference.Format
{
    /// <summary>Reads an etstomac-change-set/1 change set.</summary>
    public static class ChangeSetReader
    {
        // The operations' spellings from outside.
        private static readonly Dictionary<string, string> OperationAliases = Aliases(
            new Dictionary<string, string[]>
            {
                { "set-parameter", new[] { "set-parameter", "set-parameter-value", "parameter", "set" } },
                { "reset-parameter", new[] { "reset-parameter", "reset-parameter-value", "parameter-reset" } },
                { "create-group-address", new[] { "create-group-address", "add-group-address", "group-create", "create-group", "new-group-address" } },
                { "rename-group-address", new[] { "rename-group-address", "group-rename", "rename-group" } },
                { "delete-group-address", new[] { "delete-group-address", "remove-group-address", "group-delete", "delete-group" } },
                { "move-group-address", new[] { "move-group-address", "change-group-address", "readdress-group-address", "group-move" } },
                { "link", new[] { "link", "link-group-address", "add-link", "connect" } },
                { "unlink", new[] { "unlink", "unlink-group-address", "remove-link", "disconnect" } },
                { "set-sending-address", new[] { "set-sending-address", "set-sending", "sending-address", "set-send" } },
                { "set-flags", new[] { "set-flags", "flags", "set-flag" } },
                { "set-priority", new[] { "set-priority", "priority" } }
            });

        // The members' spellings from outside, both camelCase and
        // kebab-case.
        private static readonly Dictionary<string, string> MemberAliases = Aliases(
            new Dictionary<string, string[]>
            {
                { "id", new[] { "id", "op-id", "operation-id" } },
                { "op", new[] { "op", "operation", "kind", "type", "action" } },
                { "device", new[] { "device", "device-address", "individual-address", "ia", "device-id", "device-instance" } },
                { "parameterRef", new[] { "parameter-ref", "parameter-ref-id", "ref-id", "param-ref", "parameter" } },
                { "parameterInstance", new[] { "parameter-instance", "parameter-instance-ref", "parameter-instance-ref-id", "parameter-instance-id" } },
                { "moduleInstance", new[] { "module-instance", "module-instance-id", "module", "module-path" } },
                { "value", new[] { "value", "new-value" } },
                { "address", new[] { "address", "group-address", "ga" } },
                { "newAddress", new[] { "new-address", "to", "target-address" } },
                { "name", new[] { "name", "new-name" } },
                { "range", new[] { "range", "group-range", "range-id" } },
                { "datapointType", new[] { "datapoint-type", "dpt", "dpst" } },
                { "central", new[] { "central" } },
                { "unfiltered", new[] { "unfiltered" } },
                { "description", new[] { "description" } },
                { "comment", new[] { "comment" } },
                { "comObject", new[] { "com-object" } },
                { "comObjectRef", new[] { "com-object-ref", "com-object-ref-id", "object-ref", "comobjectref" } },
                { "comObjectInstance", new[] { "com-object-instance", "com-object-instance-ref", "com-object-instance-ref-id", "com-object-instance-id" } },
                { "comObjectNumber", new[] { "com-object-number", "object-number", "object", "number" } },
                { "send", new[] { "send", "sending", "is-sending", "sending-address" } },
                { "flags", new[] { "flags" } },
                { "priority", new[] { "priority" } },
                { "communication", new[] { "communication", "communication-flag", "c" } },
                { "read", new[] { "read", "read-flag", "r" } },
                { "write", new[] { "write", "write-flag", "w" } },
                { "transmit", new[] { "transmit", "transmit-flag", "t" } },
                { "update", new[] { "update", "update-flag", "u" } },
                { "readOnInit", new[] { "read-on-init", "read-on-init-flag", "i" } }
            });

        /// <summary>
        /// Order matters here: ReadFlags pairs "CRWTUI"[i] with FlagMembers[i], and ReadOperation
        /// copies flags out in this order. These six are also the only alias kinds without their
        /// own case in ReadOperation's switch, so its default branch handles exactly these.
        /// </summary>
        private static readonly string[] FlagMembers =
            { "communication", "read", "write", "transmit", "update", "readOnInit" };

        /// <summary>Drops the separators (space, '-', '.', '_') from a name
        /// and lower-cases it, so that differently spelt aliases meet at the
        /// same key.</summary>
        /// <param name="name">The member's or operation's name as it came in.</param>
        /// <returns>The name without separators, in lower case.</returns>
        public static string Normalize(string name)
        {
            // Separators are removed and the letters lower-cased, so camelCase and kebab-case
            // spellings meet at one key: "parameterRef", "parameter-ref" and "Parameter_Ref" all
            // become "parameterref".
            return new string(name.Where(c => c != ' ' && c != '-' && c != '.' && c != '_').Select(char.ToLowerInvariant).ToArray());
        }

        /// <summary>
        /// Inverts a canonical-to-aliases table into a lookup from normalized alias to canonical
        /// name; both static tables are built this way, so any lookup in them must pass its key
        /// through Normalize first.
        /// </summary>
        private static Dictionary<string, string> Aliases(Dictionary<string, string[]> table)
        {
            // Ordinal comparison is enough because every key has already been lower-cased by
            // Normalize.
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var entry in table)
                foreach (var alias in entry.Value)
                    result[Normalize(alias)] = entry.Key;
            return result;
        }

        /// <summary>Reads a change set from its JSON bytes. Members may be
        /// spelt camelCase or kebab-case, operations come under 'operations'
        /// or 'changes'. A malformed change set raises ChangeSetException; an
        /// operation that cannot be read is in the result with its ParseError
        /// set; a member the reader does not know is noted in
        /// IgnoredMembers.</summary>
        /// <param name="json">The change set's JSON bytes.</param>
        /// <returns>The change set with Operations holding each operation
        /// read.</returns>
        public static ChangeSet Read(byte[] json)
        {
            object root;
            try
            {
                // Only JsonLite.FormatError is caught and rewrapped, so a syntax error reaches the
                // caller as a ChangeSetException with the parser's message appended.
                root = JsonLite.Parse(json);
            }
            catch (JsonLite.FormatError error)
            {
                throw new ChangeSetException("the change set is not valid JSON: " + error.Message);
            }
            if (!(root is JsonLite.Object top))
                throw new ChangeSetException("the change set must be a JSON object");

            var result = new ChangeSet();
            // Stays null until an array is seen, which lets the check after the loop tell a
            // missing array from an empty one; if both 'operations' and 'changes' appear, the one
            // read later wins.
            List<object> operations = null;
            foreach (var member in top.Members)
            {
                // Top-level keys are normalized too, so "projectSha256", "project_sha256" and
                // "project-sha256" all reach the "projectsha256" case.
                switch (Normalize(member.Key))
                {
                    case "format":
                        // A format that is not a string becomes null and is then treated as an
                        // absent format, with a note rather than an error.
                        result.Format = member.Value as string;
                        break;
                    case "operations":
                    case "changes":
                        // A null, object or scalar under this key throws at once instead of being
                        // ignored.
                        operations = member.Value as List<object>
                            ?? throw new ChangeSetException("'operations' must be an array");
                        break;
                    case "source":
                        ReadSource(member, result);
                        break;
                    case "project":
                    {
                        // The project's SHA-256; without it the member is ignored.
                        if (member.Value is JsonLite.Object project
                            && project.Members.FirstOrDefault(m => Normalize(m.Key) == "sha256").Value is string projectSha256)
                        {
                            // This break leaves the switch and skips the IgnoredMembers line
                            // below.
                            SetProjectSha256(result, projectSha256);
                            break;
                        }
                        result.IgnoredMembers.Add(member.Key);
                        break;
                    }
                    case "projectsha256":
                    case "originalsha256":
                    case "sourcesha256":
                        if (member.Value is string sha)
                            SetProjectSha256(result, sha);
                        else
                            result.IgnoredMembers.Add(member.Key);
                        break;
                    case "description":
                        // A null description is accepted silently and leaves Description unset;
                        // any other non-string value is recorded as ignored.
                        if (member.Value is string description)
                            result.Description = description;
                        else if (member.Value != null)
                            result.IgnoredMembers.Add(member.Key);
                        break;
                    default:
                        result.IgnoredMembers.Add(member.Key);
                        break;
                }
            }

            // The format and array checks come after the loop, so the order of members in the
            // document does not matter.
            if (result.Format == null)
                result.Notes.Add("the change set has no 'format' member; it is read as etstomac-change-set/1");
            else if (!string.Equals(result.Format, "etstomac-change-set/1", StringComparison.Ordinal))
                throw new ChangeSetException("the change set format must be etstomac-change-set/1");
            if (operations == null)
                throw new ChangeSetException("the change set has no 'operations' array");

            // The project's fingerprint, lower-case hex.
            if (result.ProjectSha256 != null && !IsSha256(result.ProjectSha256))
                throw new ChangeSetException("the change set's project SHA-256 is not 64 lower-case hex digits");

            // Ids are compared ordinally, so "A1" and "a1" count as different. With a duplicate,
            // the first operation stays clean and each later one gets an error appended, but it is
            // still added to the result.
            var seenIds = new HashSet<string>(StringComparer.Ordinal);
            int idless = 0;
            for (int index = 0; index < operations.Count; index++)
            {
                var operation = ReadOperation(index, operations[index]);
                // An id that fails IsOperationId leaves Id null, so such an operation is counted
                // here as id-less as well as carrying its own id error.
                if (operation.Id == null)
                    idless++;
                else if (!seenIds.Add(operation.Id))
                    operation.ParseError = Join(operation.ParseError,
                        "'id' is used by an earlier operation (ids are unique)");
                result.Operations.Add(operation);
            }
            if (idless > 0)
                result.Notes.Add(idless + " operation(s) have no 'id' (etstomac-change-set/1 requires one per operation)");
            return result;
        }

        /// <summary>
        /// Appends with "; " and keeps a null first part out, for example Join(null, "b") is "b"
        /// and Join("a", "b") is "a; b".
        /// </summary>
        private static string Join(string first, string second)
            => first == null ? second : first + "; " + second;

        /// <summary>
        /// Every hash spelling routes through here so that conflicting values are caught. Repeating
        /// the same value is fine, but the comparison is ordinal, so the same hash in two letter
        /// cases throws here before the lower-case hex check runs.
        /// </summary>
        private static void SetProjectSha256(ChangeSet result, string sha)
        {
            if (result.ProjectSha256 != null && !string.Equals(result.ProjectSha256, sha, StringComparison.Ordinal))
                throw new ChangeSetException("the change set names two different project SHA-256 values (source.sha256, project.sha256, ...)");
            result.ProjectSha256 = sha;
        }

        /// <summary>
        /// Reads the 'source' object's sha256 and name. Its unknown entries are recorded with the
        /// parent key as a prefix, such as "source.version", so they can be told apart from
        /// top-level members.
        /// </summary>
        private static void ReadSource(KeyValuePair<string, object> member, ChangeSet result)
        {
            if (!(member.Value is JsonLite.Object source))
            {
                result.IgnoredMembers.Add(member.Key);
                return;
            }
            foreach (var entry in source.Members)
            {
                switch (Normalize(entry.Key))
                {
                    case "sha256":
                        if (entry.Value is string sha)
                            SetProjectSha256(result, sha);
                        else
                            result.IgnoredMembers.Add(member.Key + "." + entry.Key);
                        break;
                    case "name":
                        // A non-string name becomes null rather than being recorded as ignored,
                        // and a later name replaces an earlier one.
                        result.SourceName = entry.Value as string;
                        break;
                    default:
                        result.IgnoredMembers.Add(member.Key + "." + entry.Key);
                        break;
                }
            }
        }

        // Lower-case hex, 64 characters.
        private static bool IsSha256(string text)
            => text.Length == 64 && text.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));

        // An operation id: 1 to 64 characters from letters, digits, '.', '_', ':' and '-'.
        private static bool IsOperationId(string text)
        {
            int length = text.Length;
            // For example "op-1" and "a:b.c_2" pass, while "op 1", an empty text or 65 characters
            // fail.
            return length >= 1 && length <= 64
                && text.All(c => (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')
                    || c == '-' || c == '.' || c == ':' || c == '_');
        }

        /// <summary>
        /// Never throws on content: every problem ends up in ParseError, and Index keeps the
        /// element's position in the array so messages can point back to it.
        /// </summary>
        private static ChangeOperation ReadOperation(int index, object value)
        {
            var operation = new ChangeOperation { Index = index };
            if (!(value is JsonLite.Object raw))
            {
                // A non-object element gets no id and no op, so Read counts it as id-less and adds
                // it with only this error.
                operation.ParseError = "the operation is not a JSON object";
                return operation;
            }
            // Errors are gathered here and joined only at the end, so one operation can report
            // several problems at once.
            var errors = new List<string>();
            // Collects flags from 'flags' and from single flag members in member order, so a later
            // entry for the same flag overwrites an earlier one.
            var flags = new Dictionary<string, bool>(StringComparer.Ordinal);
            // Tracks whether a priority member appeared at all, even an invalid one, so that
            // Missing does not also report it as absent.
            bool priorityGiven = false;
            foreach (var member in raw.Members)
            {
                if (!MemberAliases.TryGetValue(Normalize(member.Key), out var kind))
                {
                    operation.IgnoredMembers.Add(member.Key);
                    continue;
                }
                switch (kind)
                {
                    case "id":
                        // The id must be a JSON string; a numeric id such as 7 fails here instead
                        // of being converted with Text.
                        if (member.Value is string id && IsOperationId(id))
                            operation.Id = id;
                        else
                            errors.Add("'" + member.Key + "' must be a text of 1 to 64 characters from A-Z, a-z, 0-9, '.', '_', ':' and '-'");
                        break;
                    case "op":
                        // Only a string counts; a non-string op becomes null and is later reported
                        // as "has no 'op' member".
                        operation.SourceOp = member.Value as string;
                        break;
                    case "device":
                        // Text also accepts numbers and booleans, so a value given as 5 is stored
                        // as the text "5".
                        operation.Device = Text(member.Value);
                        break;
                    case "parameterRef":
                        operation.ParameterRef = Text(member.Value);
                        break;
                    case "parameterInstance":
                        operation.ParameterInstance = Text(member.Value);
                        break;
                    case "moduleInstance":
                        operation.ModuleInstance = Text(member.Value);
                        break;
                    case "value":
                        operation.Value = Text(member.Value);
                        break;
                    case "address":
                        operation.Address = Text(member.Value);
                        break;
                    case "newAddress":
                        operation.NewAddress = Text(member.Value);
                        break;
                    case "name":
                        // Unlike most members, the name must be a string; a numeric name stays
                        // null, and rename then reports the name as missing.
                        operation.Name = member.Value as string;
                        break;
                    case "range":
                        operation.Range = OptionalText(member, errors);
                        break;
                    case "datapointType":
                        operation.DatapointType = OptionalText(member, errors);
                        break;
                    case "central":
                        operation.Central = OptionalBoolean(member, errors);
                        break;
                    case "unfiltered":
                        operation.Unfiltered = OptionalBoolean(member, errors);
                        break;
                    case "description":
                        operation.Description = OptionalText(member, errors);
                        break;
                    case "comment":
                        operation.Comment = OptionalText(member, errors);
                        break;
                    case "comObject":
                        ReadComObject(member, operation, errors);
                        break;
                    case "comObjectRef":
                        operation.ComObjectRef = Text(member.Value);
                        break;
                    case "comObjectInstance":
                        operation.ComObjectInstance = Text(member.Value);
                        break;
                    case "comObjectNumber":
                        // NumberStyles.None rejects signs, spaces and decimal points, so "-1", "
                        // 3" and "1.0" fail; so does a value too large for int, and so does null,
                        // which Text returns for objects.
                        if (int.TryParse(Text(member.Value), NumberStyles.None, CultureInfo.InvariantCulture, out var objectNumber))
                            operation.ComObjectNumber = objectNumber;
                        else
                            errors.Add("'" + member.Key + "' must be a non-negative object number");
                        break;
                    case "send":
                        operation.Send = OptionalBoolean(member, errors);
                        break;
                    case "flags":
                        ReadFlags(member.Value, flags, errors);
                        break;
                    case "priority":
                        // Set before validation, so an invalid priority yields one error about its
                        // value and no extra "needs a 'priority'" message.
                        priorityGiven = true;
                        // Compared and stored in lower case, so "HIGH" is stored as "high" when
                        // that form is in ChangeOperation.Priorities.
                        if (member.Value is string priority
                            && ChangeOperation.Priorities.Contains(priority.ToLowerInvariant()))
                            operation.Priority = priority.ToLowerInvariant();
                        else
                            errors.Add("'" + member.Key + "' must be 'low', 'high' or 'alert'");
                        break;
                    default: // a flag member
                        // Reached only for the six flag kinds; each must be a JSON boolean.
                        if (member.Value is bool flag)
                            flags[kind] = flag;
                        else
                            errors.Add("'" + member.Key + "' must be true or false");
                        break;
                }
            }
            // The operation and its type.
            var sourceOp = operation.SourceOp;
            // Resolution normalizes first, so "Add_Group_Address" becomes "addgroupaddress" and
            // maps to "create-group-address". An unknown op is kept as given, so Missing's default
            // branch can name it.
            if (sourceOp == null)
                errors.Add("the operation has no 'op' member");
            else
                operation.Op = OperationAliases.TryGetValue(Normalize(sourceOp), out var known)
                    ? known : sourceOp;
            // The flags, known ones in the vocabulary's order.
            foreach (var name in FlagMembers.Where(flags.ContainsKey))
                operation.Flags.Add(new KeyValuePair<string, bool>(name, flags[name]));
            // A group address (main/middle/sub, main/sub or 0-65535), else a
            // group address id (GA-n).
            if (operation.Address != null)
            {
                // A numeric address is tried first; only if it fails is the id form considered.
                operation.AddressValue = GroupAddressText.Parse(operation.Address);
                if (operation.AddressValue == null)
                {
                    // Except for create, an id such as "GA-12" or "P-1_GA-12" is accepted in place
                    // of an address; a create must name a real address, so it gets the shorter
                    // message.
                    if (operation.Op != "create-group-address" && GroupAddressText.IsId(operation.Address))
                        operation.GroupAddressId = operation.Address;
                    else if (operation.Op == "create-group-address")
                        errors.Add("'address' is not a group address (main/middle/sub, main/sub or 0-65535)");
                    else
                        errors.Add("'address' is not a group address (main/middle/sub, main/sub or 0-65535) or a group address id (GA-n)");
                }
            }
            if (operation.NewAddress != null)
            {
                // The new address only accepts the numeric forms; no group address id is allowed
                // here.
                operation.NewAddressValue = GroupAddressText.Parse(operation.NewAddress);
                if (operation.NewAddressValue == null)
                    errors.Add("'newAddress' is not a group address (main/middle/sub, main/sub or 0-65535)");
            }
            // Missing is asked only when an op was given, so an operation without one gets a
            // single error rather than a list of absent members. The flags have already been
            // copied into operation.Flags above, so the set-flags check sees them.
            if (sourceOp != null)
                errors.AddRange(Missing(operation, priorityGiven));
            // Any errors make the operation invalid while keeping everything that was read.
            if (errors.Count > 0)
                operation.ParseError = string.Join("; ", errors);
            return operation;
        }

        /// <summary>
        /// A JSON number such as 12 becomes ComObjectNumber; a non-empty string becomes a ref,
        /// unless it is all digits. Negative or fractional numbers fail the guard and fall through
        /// to the default error.
        /// </summary>
        private static void ReadComObject(KeyValuePair<string, object> member, ChangeOperation operation, List<string> errors)
        {
            switch (member.Value)
            {
                // When the TryParse guard fails, this case does not match, and the value falls
                // through to the default branch's error.
                case JsonLite.Number number when int.TryParse(number.Text, NumberStyles.None, CultureInfo.InvariantCulture, out var byNumber):
                    operation.ComObjectNumber = byNumber;
                    break;
                case string text when text.Length > 0:
                    // An object ref is an opaque id, but when it is all
                    // digits it addresses the object by number too.
                    if (text.All(c => c >= '0' && c <= '9')
                        && int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var asNumber))
                        operation.ComObjectNumber = asNumber;
                    else
                        operation.ComObjectRef = text;
                    break;
                // Only the empty string is left to reach this case, because the case above takes
                // every non-empty string.
                case string _:
                    errors.Add("'" + member.Key + "' must not be empty");
                    break;
                default:
                    errors.Add("'" + member.Key + "' must be a com object ref (text) or a non-negative object number");
                    break;
            }
        }

        // Flags as text: the letters C, R, W, T, U, I in either case and '-'
        // (any other character is an error); each of the six flags is then
        // set, true where its letter is present. As an object: named
        // members, keys from the same alias table, values true or false (an
        // unknown name is an error); flags not named stay unset.
        private static void ReadFlags(object value, Dictionary<string, bool> flags, List<string> errors)
        {
            // Either form only fills the shared flags dictionary; ReadOperation turns it into
            // operation.Flags afterwards.
            switch (value)
            {
                case JsonLite.Object raw:
                    foreach (var member in raw.Members)
                    {
                        // Keys use the full member alias table, so "r" and "read-flag" both work,
                        // but a key that resolves to a non-flag member such as "device" is still
                        // reported as unknown.
                        if (!MemberAliases.TryGetValue(Normalize(member.Key), out var name)
                            || !FlagMembers.Contains(name))
                            errors.Add("'flags' has the unknown flag '" + member.Key + "'");
                        else if (member.Value is bool flag)
                            flags[name] = flag;
                        else
                            errors.Add("flag '" + member.Key + "' must be true or false");
                    }
                    break;
                case string text:
                    // The whole text is checked first so that a bad character sets no flags at
                    // all.
                    if (text.Any(c => "CRWTUI".IndexOf(char.ToUpperInvariant(c)) < 0 && c != '-'))
                    {
                        errors.Add("'flags' as text may only contain the letters C, R, W, T, U, I and '-'");
                        break;
                    }
                    for (int index = 0; index < "CRWTUI".Length; index++)
                        flags[FlagMembers[index]] = text.IndexOf("CRWTUI"[index].ToString(), StringComparison.OrdinalIgnoreCase) >= 0;
                    break;
                default:
                    errors.Add("'flags' must be an object of flag names or a text of flag letters");
                    break;
            }
        }

        // An operation's missing members, one message each.
        private static IEnumerable<string> Missing(ChangeOperation operation, bool priorityGiven)
        {
            // A lazy local iterator that yields one message when its condition fails, so each case
            // lists all its missing members, not just the first.
            IEnumerable<string> Require(bool have, string named)
            {
                if (!have)
                    yield return "the operation needs " + named;
            }
            // Dispatches on the resolved Op, so any alias of an operation leads to the same rules.
            switch (operation.Op)
            {
                case "set-parameter":
                    foreach (var e in Require(operation.Device != null, "a 'device' (an individual address, e.g. 1.1.4 or 1/1/4)")) yield return e;
                    // Either reference satisfies this rule, and having both is not rejected here.
                    foreach (var e in Require(operation.ParameterRef != null || operation.ParameterInstance != null,
                        "a 'parameterRef' or a 'parameterInstance' (names the parameter instance)")) yield return e;
                    foreach (var e in Require(operation.Value != null, "a 'value'")) yield return e;
                    break;
                case "reset-parameter":
                    foreach (var e in Require(operation.Device != null, "a 'device' (an individual address, e.g. 1.1.4 or 1/1/4)")) yield return e;
                    foreach (var e in Require(operation.ParameterRef != null || operation.ParameterInstance != null,
                        "a 'parameterRef' or a 'parameterInstance' (names the parameter instance)")) yield return e;
                    break;
                case "create-group-address":
                    foreach (var e in Require(operation.Address != null, "an 'address' (a group address, e.g. 0/1/22 or 2303)")) yield return e;
                    break;
                case "rename-group-address":
                    foreach (var e in Require(operation.Address != null, "an 'address'")) yield return e;
                    foreach (var e in Require(operation.Name != null, "a 'name' (a text, the new name)")) yield return e;
                    break;
                case "delete-group-address":
                    foreach (var e in Require(operation.Address != null, "an 'address'")) yield return e;
                    break;
                case "move-group-address":
                    foreach (var e in Require(operation.Address != null, "an 'address'")) yield return e;
                    foreach (var e in Require(operation.NewAddress != null, "a 'newAddress' (a group address, e.g. 0/1/22 or 2303)")) yield return e;
                    break;
                // Link and unlink share the same rules: an address, a device and one of the three
                // ways of naming a com object.
                case "link":
                case "unlink":
                    foreach (var e in Require(operation.Address != null, "an 'address' (a group address, e.g. 0/1/22 or 2303)")) yield return e;
                    foreach (var e in Require(operation.Device != null, "a 'device' (an individual address, e.g. 1.1.4 or 1/1/4)")) yield return e;
                    foreach (var e in Require(operation.ComObjectRef != null || operation.ComObjectInstance != null || operation.ComObjectNumber != null,
                        "a 'comObjectRef', a 'comObjectInstance' or a 'comObjectNumber'")) yield return e;
                    break;
                case "set-sending-address":
                    foreach (var e in Require(operation.Address != null, "an 'address'")) yield return e;
                    foreach (var e in Require(operation.Device != null, "a 'device' (an individual address, e.g. 1.1.4 or 1/1/4)")) yield return e;
                    foreach (var e in Require(operation.ComObjectRef != null || operation.ComObjectInstance != null || operation.ComObjectNumber != null,
                        "a 'comObjectRef', a 'comObjectInstance' or a 'comObjectNumber'")) yield return e;
                    foreach (var e in Require(operation.Send != null, "a 'send' (true or false)")) yield return e;
                    break;
                case "set-flags":
                    foreach (var e in Require(operation.Device != null, "a 'device' (an individual address, e.g. 1.1.4 or 1/1/4)")) yield return e;
                    foreach (var e in Require(operation.ComObjectRef != null || operation.ComObjectInstance != null || operation.ComObjectNumber != null,
                        "a 'comObjectRef', a 'comObjectInstance' or a 'comObjectNumber'")) yield return e;
                    // The flags count only after being copied into operation.Flags. An empty flags
                    // text still produces six entries and so satisfies this rule, and a priority
                    // alone is also enough.
                    foreach (var e in Require(operation.Flags.Count > 0 || priorityGiven,
                        "the flags to set: a 'flags' (a string of the letters C, R, W, T, U, I, probably with '-', e.g. 'CRWTU-I', or an object of the flag names) or a 'priority'")) yield return e;
                    break;
                case "set-priority":
                    foreach (var e in Require(operation.Device != null, "a 'device' (an individual address, e.g. 1.1.4 or 1/1/4)")) yield return e;
                    foreach (var e in Require(operation.ComObjectRef != null || operation.ComObjectInstance != null || operation.ComObjectNumber != null,
                        "a 'comObjectRef', a 'comObjectInstance' or a 'comObjectNumber'")) yield return e;
                    foreach (var e in Require(priorityGiven, "a 'priority' ('low', 'high' or 'alert')")) yield return e;
                    break;
                default:
                    // An unknown op gives this single message instead of any member checks.
                    yield return "the operation has the unknown 'op' " + operation.SourceOp;
                    break;
            }
        }

        // A known member's value as optional text; null/absent is unset.
        private static string OptionalText(KeyValuePair<string, object> member, List<string> errors)
        {
            // Null and an absent member both leave the field unset; any other non-string value is
            // an error and also leaves it unset.
            switch (member.Value)
            {
                case string text:
                    return text;
                case null:
                    return null;
                default:
                    errors.Add("'" + member.Key + "' must be a text or null");
                    return null;
            }
        }

        /// <summary>
        /// Works like OptionalText but for booleans, so a string "true" is an error rather than
        /// being read as true.
        /// </summary>
        private static bool? OptionalBoolean(KeyValuePair<string, object> member, List<string> errors)
        {
            switch (member.Value)
            {
                case bool flag:
                    return flag;
                case null:
                    return null;
                default:
                    errors.Add("'" + member.Key + "' must be true or false");
                    return null;
            }
        }

        // A member's value as text: a text as is, a number as its spelled
        // form, true/false as true/false; null or an object is not text.
        private static string Text(object value)
        {
            // Null, objects and arrays all give null, so a required member given as an object
            // reads as missing rather than as a type error.
            switch (value)
            {
                case string text:
                    return text;
                case JsonLite.Number number:
                    return number.Text;
                case bool flag:
                    return flag ? "true" : "false";
                default:
                    return null;
            }
        }
    }
}
