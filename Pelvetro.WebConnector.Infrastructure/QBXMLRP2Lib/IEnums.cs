/*
 * Local copies of two QBXMLRP2Lib COM enums. TypeIdentifier marks them as equivalent to the
 * library's own types. They hold the file mode passed to BeginSession and the connection type
 * passed to OpenConnection2, and RequestProcessor passes qbFileOpenDoNotCare and localQBD.
 */
namespace QBXMLRP2Lib {
    
    
    [System.Runtime.InteropServices.GuidAttribute("1BF2FE55-3BE7-44F7-AEC4-157814B73ADB")]
    [System.Runtime.InteropServices.TypeIdentifierAttribute("4351618f-9059-4a79-b638-dcb8b97b3262", "QBXMLRP2Lib.QBFileMode")]
    public enum QBFileMode {
        
        qbFileOpenSingleUser = 0,
        
        qbFileOpenMultiUser = 1,
        
        qbFileOpenDoNotCare = 2,
    }
    
    [System.Runtime.InteropServices.TypeIdentifierAttribute("4351618f-9059-4a79-b638-dcb8b97b3262", "QBXMLRP2Lib.QBXMLRPConnectionType")]
    public enum QBXMLRPConnectionType {
        
        unknown = 0,
        
        localQBD = 1,
        
        remoteQBD = 2,
        
        localQBDLaunchUI = 3,
        
        remoteQBOE = 4,
    }
}
