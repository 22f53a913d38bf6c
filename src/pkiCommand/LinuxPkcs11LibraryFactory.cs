/*
 * Declares an empty internal class with only a parameterless constructor.
 */
namespace pkiCommand
{
    internal class LinuxPkcs11LibraryFactory
    {
        public LinuxPkcs11LibraryFactory()
        {
        }
    }
}
