/// <summary>
/// Four static classes each hold the same four string constants, Day, BuildOfDay, Build and
/// PublicKey, and every class has identical values. Nothing links the classes, so a change made in
/// one class has to be copied into the other three by hand.
/// </summary>
internal static class AssemblyBuildInfo
{
    /// <summary>
    /// This is digit text, not a number. Build repeats it as literal text, so the two must be
    /// edited together.
    /// </summary>
    public const string Day = "10308";

    public const string BuildOfDay = "1504";

    /// <summary>
    /// Build is a literal, not an expression built from Day and BuildOfDay. It reads as a dot, the
    /// Day text, a dot, then the BuildOfDay text followed by one more 0, and nothing keeps it in
    /// step if either of the others changes.
    /// </summary>
    public const string Build = ".10308.15040";

    /// <summary>
    /// The compiler joins these literal pieces into one constant. The result equals the
    /// single-literal PublicKey in ProductBuildInfo and _XceedVersionInfoCommon.
    /// </summary>
    public const string PublicKey = "002400000480000094000000060200000024000052534131000400000100010071E9D3E8FB4B521B0" + 
"4EA8F76D94C5FE657793FF51E88DD9DD1AD6D056525454770A74B63478A1B63ED2AD979E65BEE25DE44" + 
"BA686242CE430F0C7DF1475C18BEB5467555F740961A969E5E411CA4567C73B471F32815041356C9A10" + 
"6309D46EF9F232CB4BB0B0746475B5DB8CE1D4FCF17D99A80A0F7205DFD03D43B109583C2";
}

/// <summary>
/// Every field here matches AssemblyBuildInfo, including the PublicKey split into the same pieces.
/// </summary>
internal static class ComponentBuildInfo
{
    public const string Day = "10308";

    public const string BuildOfDay = "1504";

    public const string Build = ".10308.15040";

    public const string PublicKey = "002400000480000094000000060200000024000052534131000400000100010071E9D3E8FB4B521B0" + 
"4EA8F76D94C5FE657793FF51E88DD9DD1AD6D056525454770A74B63478A1B63ED2AD979E65BEE25DE44" + 
"BA686242CE430F0C7DF1475C18BEB5467555F740961A969E5E411CA4567C73B471F32815041356C9A10" + 
"6309D46EF9F232CB4BB0B0746475B5DB8CE1D4FCF17D99A80A0F7205DFD03D43B109583C2";
}

internal static class ProductBuildInfo
{
    public const string Day = "10308";

    public const string BuildOfDay = "1504";

    public const string Build = ".10308.15040";

    /// <summary>
    /// Written as one literal, but the text equals the joined pieces used by the first two classes.
    /// </summary>
    public const string PublicKey = "002400000480000094000000060200000024000052534131000400000100010071E9D3E8FB4B521B04EA8F76D94C5FE657793FF51E88DD9DD1AD6D056525454770A74B63478A1B63ED2AD979E65BEE25DE44BA686242CE430F0C7DF1475C18BEB5467555F740961A969E5E411CA4567C73B471F32815041356C9A106309D46EF9F232CB4BB0B0746475B5DB8CE1D4FCF17D99A80A0F7205DFD03D43B109583C2";
}

/// <summary>
/// The same four values again, with PublicKey written as one literal as in ProductBuildInfo.
/// </summary>
internal static class _XceedVersionInfoCommon
{
    public const string Day = "10308";

    public const string BuildOfDay = "1504";

    public const string Build = ".10308.15040";

    public const string PublicKey = "002400000480000094000000060200000024000052534131000400000100010071E9D3E8FB4B521B04EA8F76D94C5FE657793FF51E88DD9DD1AD6D056525454770A74B63478A1B63ED2AD979E65BEE25DE44BA686242CE430F0C7DF1475C18BEB5467555F740961A969E5E411CA4567C73B471F32815041356C9A106309D46EF9F232CB4BB0B0746475B5DB8CE1D4FCF17D99A80A0F7205DFD03D43B109583C2";
}
