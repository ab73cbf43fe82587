/*
 * Names the systems a record can come from, plus Both for either.
 */
namespace Baton.Model.Bundles;

public enum SourceSystem
{
    새올,
    온나라,
    Both
}
