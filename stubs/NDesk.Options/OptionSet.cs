// Stand-in for NDesk.Options, which no registry here serves: its OptionSet is Mono.Options' OptionSet,
// the same library under its later name, so the collection initializer, Parse and
// WriteOptionDescriptions all hand on to it.
namespace NDesk.Options
{
    public class OptionSet : Mono.Options.OptionSet
    {
    }
}
