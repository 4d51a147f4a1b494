using System;

/// <summary>
/// The field is left out of CRC32.AddObject checksums.
/// </summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public class OmitFromChecksum : Attribute
{
}

/// <summary>
/// Json: the field is not written while it holds the value it has in a newly made object.
/// </summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public class OmitIfDefault : Attribute
{
}

/// <summary>
/// The field may be left out while it is null or empty.
/// </summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public class OmitIfEmpty : Attribute
{
}

/// <summary>
/// Json: the field is not written for transmission (Json.OptionFlags.Transmit).
/// </summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public class DoNotTransmit : Attribute
{
}
