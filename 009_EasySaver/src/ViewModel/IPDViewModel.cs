/*
 * Defines a class whose only member is a private string field.
 */
namespace EasySaver.ViewModel
{
    public class IPDViewModel
    {
        string txt;
    }
}
