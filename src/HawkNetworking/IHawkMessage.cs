/*
 * A message's two-way format: Deserialize must read what Serialize writes, in order.
 */
namespace HawkNetworking
{
    public interface IHawkMessage
    {
        void Serialize(HawkNetWriter writer);
        void Deserialize(HawkNetReader reader);
    }
}
