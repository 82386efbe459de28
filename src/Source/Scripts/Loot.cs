/*
 * Resource amounts attached to an opponent; only the three stored amounts count for isEmpty, and
 * Medal is excluded from DynamoDB storage.
 */
using Amazon.DynamoDBv2.DataModel;

public class Loot {

    [DynamoDBProperty]
    public int Iridium;
    [DynamoDBProperty]
    public int Carbon;
    [DynamoDBProperty]
    public int Uranium;
    [DynamoDBIgnore]
    public byte Medal;

    public Loot() {
    }

    public bool isEmpty() {
        return this.Iridium == 0 && this.Carbon == 0 && this.Uranium == 0;
    }

    public override string ToString() {
        return "Iridium: " + Iridium + " Carbon: " + Carbon + " Uranium: " + Uranium;
    }
}
