namespace System.Runtime.CompilerServices
{
    // This is needed for symbol analysis by Resharper, when compiling for the .NET Standard 2.0 target framework,
    // which does not initially define this type.
    // See https://github.com/dotnet/roslyn/issues/45510 for background information.

    internal class IsExternalInit { }
}
