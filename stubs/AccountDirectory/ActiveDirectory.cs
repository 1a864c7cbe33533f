// Stand-in, not the real System.DirectoryServices.ActiveDirectory: it declares nothing the service
// calls and is here only so that "using System.DirectoryServices.ActiveDirectory;" compiles.
namespace System.DirectoryServices.ActiveDirectory
{
    internal static class NamespaceMarker { }
}
