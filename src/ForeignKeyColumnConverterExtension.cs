namespace MELDADEX.Central.ObjectFactory
{
    public static class ForeignKeyColumnConverterExtension
    {
        public static string ToForeignKeyConverted(this string foreignKey, bool isServerSide)
        {
            // On the server the name passes through unchanged. The client-side match ignores case,
            // so "autoid" also becomes "ID".
            if (isServerSide)
                return foreignKey;

            //at the client side the SQL column 'AutoID' needs to be request at the Server as 'ID'
            if (foreignKey.ToUpper() == "AUTOID")
            {
                return "ID";
            }

            return foreignKey;
        }
    }
}
