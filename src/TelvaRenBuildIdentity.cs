/*
 * Compile-time build constants: a non-developer build with the fixed name "User". Checks on
 * IsDeveloperBuild fold away when compiled.
 */
namespace TelvaRen;

internal static class TelvaRenBuildIdentity
{
    public const bool IsDeveloperBuild = false;
    public const string Name = "User";
}
