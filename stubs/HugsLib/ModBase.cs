// Stand-in for HugsLib: the base class of the mod. HugsLib itself creates each ModBase
// subclass it finds; here example/ and the tests do that.
namespace HugsLib
{
    public abstract class ModBase
    {
        public abstract string ModIdentifier { get; }
    }
}
