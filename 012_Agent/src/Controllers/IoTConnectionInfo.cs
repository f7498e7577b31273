/*
 * Holds a primary key, a secondary key and a connection string.
 */
namespace Agent.Controllers;

public class IoTConnectionInfo
{
    public string PrimaryKey { get; set; }

    public string SecondaryKey { get; set; }

    public string ConnectionString { get; set; }
}
