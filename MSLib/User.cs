namespace MSLib.Units
{
    /// <summary>A row of the Users table (User.sql).</summary>
    public class User
    {
        public int m_nUserNo;
        public string m_strPassword;
    }
}
