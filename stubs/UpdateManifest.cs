// Stand-in for the licence service's update manifest, which is not part of this code. It holds
// nothing and nothing creates one, so no update is ever accepted.
namespace RalveTo.Licensing;

public sealed class UpdateManifest
{
}
