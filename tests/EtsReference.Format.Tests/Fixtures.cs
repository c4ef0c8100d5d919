/*
 * Builds synthetic ETS observations and package contexts for the package and profile tests, and
 * reads written JSON back for assertions. SystemB and Context give tests a valid baseline; each
 * test then edits a copy to provoke one outcome. The Member and Strings extensions walk a parsed
 * JsonLite.Object by a dotted path, such as "applicationProgram.programIdBytes".
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using EtsReference.Format;

/// <summary>Synthetic observations as ETS would report them, and a reader of written JSON.</summary>
internal static class Fixtures
{
    /// <summary>
    /// Every fixture value is typed "System.String", whatever text it holds.
    /// </summary>
    public static ObservedValue Value(string name, string value) => new ObservedValue(name, "System.String", value);

    /// <summary>A device of the frozen System B profile with one relative-memory segment and its program id write.</summary>
    public static EtsObservation SystemB()
    {
        var observation = new EtsObservation
        {
            Success = true,
            DeviceId = "P-0FE3-0_DI-1",
            DeviceIndividualAddress = "1.1.4",
            DeviceName = "Switch actuator",
            ApplicationProgramId = "M-0083_A-00B0-32-0DFC",
            TargetMaskVersion = "MV-07B0",
            HostCodePage = 1252,
            MethodPath = { "Knx.Ets.Hawk.Impl.DeviceImage.CreateImage" },
        };
        observation.ApplicationProgramData.AddRange(new[]
        {
            Value("MaskVersionId", "MV-07B0"), Value("LoadProcedureStyle", "MergedProcedure"), Value("IsSecureEnabled", "false"),
            Value("IsIPEnabled", "false"), Value("IsRfMultiDevice", "false"), Value("Name", "Switch"),
        });
        observation.ApplicationProgramIdFields.AddRange(new[] { Value("ManufacturerId", "131"), Value("DeviceType", "176"), Value("Version", "50") });
        observation.MaskVersionData.AddRange(new[] { Value("ManagementModel", "SystemB"), Value("MediumTypeID", "MT-0"), Value("Version", "1968") });
        observation.Segments.Add(new ObservedSegment { AddressSpace = "RelativeMemory", InterfaceObjectRef = 4, PropertyId = 7, Data = new byte[] { 1, 2, 3 }, Size = 3 });
        observation.Nodes.Add(new ObservedNode { EtsType = "LdCtrlWriteProp", Xml = "<LdCtrlWriteProp ObjIdx=\"4\" PropId=\"13\" InlineData=\"0083B00132\" />" });
        return observation;
    }

    /// <summary>
    /// Each call returns a fresh context with association format 2, a single project input whose
    /// hash is 64 'a' digits, and a redactor over the given secrets; no secrets means nothing is
    /// redacted.
    /// </summary>
    public static ReferencePackageContext Context(params string[] secrets) => new ReferencePackageContext
    {
        ProvenanceKind = Provenance.SyntheticTestFixture,
        AssociationFormatBytes = 2,
        EtsDirectory = @"C:\Program Files (x86)\ETS6",
        Inputs = { new InputFileRecord("project", "Haus.knxproj", new string('a', 64)) },
        Secrets = new SecretRedactor(secrets),
    };

    /// <summary>The written JSON read back as a tree of JsonLite values.</summary>
    public static JsonLite.Object Json(byte[] bytes) => (JsonLite.Object)JsonLite.Parse(bytes);

    /// <summary>
    /// Each dot-separated name selects a member of the current object. Last is used so that a name
    /// repeated in the JSON resolves to the later member, and a missing name throws from Last
    /// rather than returning null.
    /// </summary>
    public static object Member(this JsonLite.Object json, string path)
    {
        object current = json;
        foreach (var name in path.Split('.'))
            current = ((JsonLite.Object)current).Members.Last(m => m.Key == name).Value;
        return current;
    }

    /// <summary>
    /// The path must lead to an array of strings; other element types make the cast throw.
    /// </summary>
    public static List<string> Strings(this JsonLite.Object json, string path) => ((List<object>)json.Member(path)).Cast<string>().ToList();

    public static string Text(byte[] bytes) => Encoding.UTF8.GetString(bytes);
}
