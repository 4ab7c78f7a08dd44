// Stand-in for WinRT Windows.Storage.Streams (UnicodeEncoding), the text encoding Windows.Web.Http.HttpStringContent takes.
namespace Windows.Storage.Streams
{
    public enum UnicodeEncoding
    {
        Utf8,
    }
}
