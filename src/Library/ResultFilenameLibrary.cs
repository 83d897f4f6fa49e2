/*
 * Builds result file names of the form data source, domain data set id, scenario id and extension
 * joined as "{0}_{1}_{2}.{3}", formatted with the invariant culture. ResultFileName reads the
 * connection type and data source from the domain data set's manager through GetConnectionType and
 * GetProjectFileName. The public GetFileName overload takes those values as arguments instead. For
 * Sqlite connections, the data source is first passed through
 * ConnectionPropertyHelper.GetFileNameWithNoDatabaseExtension.
 */
using System;
using System.Globalization;
using Syrofen.Domain;
using Syrofen.Domain.ModelingObjects;

namespace Syrofen.Water.PipeRenewalPlanner.Calculations.Library
{
    public static class ResultFilenameLibrary
    {
        public static string ResultFileName(IDomainDataSet domainDataSet, int scenarioId, string extension)
        {
            return GetFileName(domainDataSet, scenarioId, extension);
        }

        /// <summary>
        /// Builds the same pattern as the private overload without needing a domain data set. For
        /// example, a non-Sqlite "proj" with data set 3, scenario 7 and extension "out" gives
        /// "proj_3_7.out".
        /// </summary>
        public static string GetFileName(string databasePathAndFileName, int domainDataSetId, int scenarioId, string extension, ConnectionType connType)
        {
            return string.Format(
                CultureInfo.InvariantCulture,
                "{0}_{1}_{2}.{3}",
                (connType == ConnectionType.Sqlite) ?
                    ConnectionPropertyHelper.GetFileNameWithNoDatabaseExtension(databasePathAndFileName, connType)
                    : databasePathAndFileName,
                domainDataSetId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                scenarioId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                extension);
        }

        public static string GetProjectFileName(IDomainDataSet domainDataSet)
        {
            // The data source must be an IDataSourceConnection and the property a string, or these
            // casts throw InvalidCastException.
            return (string)((IDataSourceConnection)domainDataSet.DomainDataSetManager.DataSource).GetConnectionProperty(ConnectionProperty.DataSource);
        }

        public static ConnectionType GetConnectionType(IDomainDataSet domainDataSet)
        {
            IDataSourceConnection connection = (IDataSourceConnection)domainDataSet.DomainDataSetManager.DataSource;
            return (ConnectionType)connection.GetConnectionProperty(ConnectionProperty.ConnectionType);
        }


        private static string GetFileName(IDomainDataSet domainDataSet, int scenarioId, string extension)
        {
            ConnectionType connType = GetConnectionType(domainDataSet);
            String dataSource = GetProjectFileName(domainDataSet);
            // The invariant culture keeps the integer ids free of locale formatting, so this
            // matches names built by the public overload for the same inputs.
            return string.Format(
                CultureInfo.InvariantCulture, 
                "{0}_{1}_{2}.{3}",
                connType == ConnectionType.Sqlite ? ConnectionPropertyHelper.GetFileNameWithNoDatabaseExtension(dataSource, connType) : dataSource,
                domainDataSet.Id,
                scenarioId,
                extension);
        }

    }
}
