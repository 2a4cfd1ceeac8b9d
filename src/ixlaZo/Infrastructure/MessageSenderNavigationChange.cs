/*
 * Declares an empty class with only a parameterless constructor.
 */
namespace ixlaZo.Infrastructure
{
  class MessageSenderNavigationChange
  {
    public MessageSenderNavigationChange()
    {
    }
  }
}
