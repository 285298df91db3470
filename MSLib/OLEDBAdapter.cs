/*
 * Reads and updates the default admin user's password in an Access database through OLE DB.
 * CreateDBWithFullPath must run first, because it builds the connection string that both queries
 * use. Each query opens and closes its own connection. Any exception is written to debug output
 * and reported as false instead of being thrown.
 */
using System;
using System.Data.OleDb;
using System.Diagnostics;
using MSLib.Units;

namespace MSLib.Control.DB
{
    /// <summary>The recording server's Access database (.mdb) through the Jet OLE DB provider; the table is in User.sql.</summary>
    public class OLEDBAdapter
    {
        public const string DefaultAdminID = "admin";

        string m_strConnection;

        public bool CreateDBWithFullPath(string strDBFile)
        {
            // Only stores the connection string and always returns true. A missing or unreadable
            // file surfaces later, at Open inside a query, as a false result.
            m_strConnection = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + strDBFile;
            return true;
        }

        public bool SelectDefaultAdminUser(ref User user)
        {
            try
            {
                using (OleDbConnection conn = new OleDbConnection(m_strConnection))
                using (OleDbCommand cmd = new OleDbCommand("SELECT UserNo, Password FROM Users WHERE UserID = @UserID", conn))
                {
                    cmd.Parameters.AddWithValue("@UserID", DefaultAdminID);
                    conn.Open();
                    using (OleDbDataReader reader = cmd.ExecuteReader())
                    {
                        if (!reader.Read())
                        {
                            // With no admin row the method returns false and leaves user
                            // unchanged.
                            return false;
                        }
                        user.m_nUserNo = Convert.ToInt32(reader["UserNo"]);
                        // Only the fields of the passed object are set. A null user throws inside
                        // the try, so it also yields false.
                        user.m_strPassword = Convert.ToString(reader["Password"]);
                    }
                }
            }
            catch (Exception ec)
            {
                Debug.WriteLine("[OLEDBAdapter]" + ec.Message);
                return false;
            }
            return true;
        }

        public bool UpdateUser(User user)
        {
            try
            {
                using (OleDbConnection conn = new OleDbConnection(m_strConnection))
                using (OleDbCommand cmd = new OleDbCommand("UPDATE Users SET Password = @Password WHERE UserNo = @UserNo", conn))
                {
                    cmd.Parameters.AddWithValue("@Password", user.m_strPassword);
                    cmd.Parameters.AddWithValue("@UserNo", user.m_nUserNo);
                    conn.Open();
                    // Returns true only when exactly one row changed. No matching UserNo gives
                    // false, and so would more than one.
                    return cmd.ExecuteNonQuery() == 1;
                }
            }
            catch (Exception ec)
            {
                Debug.WriteLine("[OLEDBAdapter]" + ec.Message);
                return false;
            }
        }
    }
}
