using UnityEngine;

// Downloads the data sheets from Google Sheets into SheetCache. No sheet server is reachable here:
// the SheetCache shipped in Resources is the data, so a download leaves it as it is.
public static class GoogleSheetsDataConnector
{
  public static void downloadNow(int sheet)
  {
    Debug.LogWarning("GoogleSheetsDataConnector: no sheet server, the shipped SheetCache is used");
  }
}
