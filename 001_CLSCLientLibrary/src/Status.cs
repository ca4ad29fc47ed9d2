/*
 * Two-valued outcome that CLSWebRequest derives from a reply or error.
 */
namespace CLSCLientLibrary
{
    public enum Status
    {
        Failed,
        Succeeded
    }
}
