/*
 * Holds no data; each message builder receives a fresh instance.
 */
namespace Taltalin.Agent.Application.Core
{
    public class MessageState
    {
    }
}
