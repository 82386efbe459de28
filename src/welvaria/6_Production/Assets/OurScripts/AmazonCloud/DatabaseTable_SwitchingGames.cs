/*
 * Maps the DynamoDB "player" table, keyed by username, to a class holding email, password and a
 * numeric player id.
 */
using System;
using Amazon.DynamoDBv2.DataModel;
using PlayerId = System.UInt32;


[DynamoDBTable("player")]
public class PlayerTable : ICloneable, IAmazonFunctions
{
    [DynamoDBHashKey]
    public string username { get; set; }

    [DynamoDBProperty]
    public string email { get; set; }

    [DynamoDBProperty]
    public string password { get; set; }

    [DynamoDBProperty]
    public PlayerId playerid { get; set; }

    public void PreSave()
    {
    }

    public void PostLoad()
    {
    }

    /// <summary>
    /// Clone builds a new PlayerTable holding the same four property values.
    /// </summary>
    public virtual object Clone()
    {
        return new PlayerTable() 
        {
            username = username,
            email = email,
            password = password,
            playerid = playerid
        };
    }
}
