/*
 * Network message carrying one Vector3, written with the writer's Vector3 overload and read back
 * with ReadVector3. Implicit conversions let it stand in for a Vector3 in either direction.
 */
using UnityEngine;
using HawkNetworking;

public struct HawkVector3Type: IHawkMessage
{
    Vector3 value;

    public HawkVector3Type(Vector3 value)
    {
        this.value = value;
    }
    public void Deserialize(HawkNetReader reader)
    {
        value = reader.ReadVector3();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write(value);
    }
    public static implicit operator Vector3(HawkVector3Type networkVector3)
    {
        return networkVector3.value;
    }
    public static implicit operator HawkVector3Type(Vector3 vector)
    {
        return new HawkVector3Type(vector);
    }
}
