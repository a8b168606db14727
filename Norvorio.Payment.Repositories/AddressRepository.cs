/*
 * Reads, inserts and updates a user's addresses through Oracle stored procedures on the PAYMENTSDB
 * connection. Each method builds a BaseCommand, adds version and default parameters and then its
 * own parameters, runs the procedure, and reads P_RESULT; any non-zero value is raised as a
 * DataAccessException carrying P_RESULT_MSG. Include writes the generated ExternalId and Id back
 * onto the Address it was given. Inactivate sets the status on the passed Address and reuses
 * Update.
 */
using log4net;
using Oracle.ManagedDataAccess.Client;
using Norvorio.Payment.DataAccess;
using Norvorio.Payment.Repositories.Entities;
using Norvorio.Payment.Repositories.Extensions;
using Norvorio.Payment.Repositories.Interfaces;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;

namespace Norvorio.Payment.Repositories
{
    /// <summary>
    /// Repository for the Address database access layer
    /// </summary>
    public class AddressRepository : IAddressRepository
    {
        /// <summary>
        /// Gets all info from a Address
        /// </summary>
        /// <param name="userExternalId">The external user id</param>
        /// <param name="externalId">The External Id that identifies the address</param>
        /// <param name="zipCode">The zipCode that identifies the address</param>
        /// <param name="instantBuyKey">The User Session ID</param>
        public IEnumerable<Address> GetAddresses(string userExternalId, string externalId = null, string zipCode = null, string instantBuyKey = null)
        {
            //Create the command for the procedure associating all the properties of the class to be called
            IEnumerable<Address> addresses = null;

            // The command is disposed when this block ends, so all output parameters must be read
            // inside it.
            using (var cmd = new BaseCommand(ConfigurationManager.ConnectionStrings["PAYMENTSDB"].ConnectionString,
                "PRC_ADDRESSES_GET", CommandType.StoredProcedure))
            {
                cmd.AddVersionParameters(19001);
                cmd.AddDefaultParameters();
                cmd.AddInputParameter("P_USERUID", OracleDbType.Varchar2, userExternalId, 128);
                // Optional filters that are null go to the procedure as DBNull rather than as
                // empty strings.
                cmd.AddInputParameter("P_ADDRESSUID", OracleDbType.Varchar2, externalId ?? (object)DBNull.Value, 128);
                cmd.AddInputParameter("P_ZIPCODE", OracleDbType.Varchar2, zipCode ?? (object)DBNull.Value, 20);
                cmd.AddOutputParameter("P_CURSOR", OracleDbType.RefCursor);
                cmd.AddInputParameter("P_INSTANTBUYKEY", OracleDbType.Varchar2, instantBuyKey ?? (object)DBNull.Value, 128);

                // The rows are taken from the cursor before P_RESULT is checked, so a failing call
                // throws instead of returning these rows.
                addresses = cmd.GetData<Address>();

                var result = cmd.GetParameterValue<int>("P_RESULT");

                // Zero is the only value treated as success; any other code, positive or negative,
                // becomes an exception.
                if (result != 0)
                {
                    throw new DataAccessException(result, cmd.GetParameterValue("P_RESULT_MSG").ToString());
                }

            }

            // Returns the enumerable captured inside the using block.
            return addresses;

        }

        /// <summary>
        /// Includes a new address in the database
        /// </summary>
        /// <param name="userExternalId">The external user id</param>
        /// <param name="address">The Address to be included</param>
        public void Include(string userExternalId, Address address)
        {
            using (var cmd = new BaseCommand(ConfigurationManager.ConnectionStrings["PAYMENTSDB"].ConnectionString,
                "PRC_ADDRESSES_ADD", CommandType.StoredProcedure))
            {
                cmd.AddVersionParameters(17001);
                cmd.AddDefaultParameters();
                // Text fields have diacritics removed before insert, so a value like "São Paulo"
                // is stored as "Sao Paulo".
                cmd.AddInputParameter("P_CITY", OracleDbType.Varchar2, address.City.RemoveDiacritics(), 100);
                cmd.AddInputParameter("P_COUNTRY", OracleDbType.Varchar2, address.Country.RemoveDiacritics(), 100);
                cmd.AddInputParameter("P_DISTRICT", OracleDbType.Varchar2, address.District.RemoveDiacritics(), 100);
                // The size argument of 38 is passed with an Int32 parameter, the same as in
                // Update.
                cmd.AddInputParameter("P_HOUSENUMBER", OracleDbType.Int32, address.HouseNumber, 38);
                cmd.AddInputParameter("P_STATE", OracleDbType.Varchar2, address.State.RemoveDiacritics(), 2);
                cmd.AddInputParameter("P_STREET", OracleDbType.Varchar2, address.Street.RemoveDiacritics(), 255);
                cmd.AddInputParameter("P_ZIPCODE", OracleDbType.Varchar2, address.ZipCode, 20);
                // The null-conditional call skips RemoveDiacritics when Complement is null, and
                // the null then becomes DBNull.
                cmd.AddInputParameter("P_COMPLEMENT", OracleDbType.Varchar2, address.Complement?.RemoveDiacritics() ?? (object)DBNull.Value, 400);
                // The enum is sent as its integer value, so reordering or renumbering the enum
                // changes what is stored.
                cmd.AddInputParameter("P_ADDRESSTYPEID", OracleDbType.Int32, (int)address.Type, 255);
                cmd.AddInputParameter("P_USERUID", OracleDbType.Varchar2, userExternalId, 128);
                // Output parameters that receive the keys the procedure generates for the new row.
                cmd.AddOutputParameter("P_EXTERNALID", OracleDbType.Varchar2, 128);
                cmd.AddOutputParameter("P_ADDRESSID", OracleDbType.Int64);

                cmd.ExecuteNonQuery();

                var result = cmd.GetParameterValue<int>("P_RESULT");

                if (result != 0)
                {
                    throw new DataAccessException(result, cmd.GetParameterValue("P_RESULT_MSG").ToString());
                }
                // These keys are copied only after the result check, so a failed insert leaves the
                // address's ExternalId and Id unchanged.
                address.ExternalId = cmd.GetParameterValue("P_EXTERNALID").ToString();
                address.Id = cmd.GetParameterValue<long>("P_ADDRESSID");

            }
        }

        /// <summary>
        /// Updates the address
        /// </summary>
        /// <param name="userExternalId">The external user id</param>
        /// <param name="address">The Address to be altered</param>
        public void Update(string userExternalId, Address address)
        {
            using (var cmd = new BaseCommand(ConfigurationManager.ConnectionStrings["PAYMENTSDB"].ConnectionString,
                "PRC_ADDRESSES_UPD", CommandType.StoredProcedure))
            {
                cmd.AddVersionParameters(17001);
                cmd.AddDefaultParameters();
                cmd.AddInputParameter("P_USERUID", OracleDbType.Varchar2, userExternalId, 128);
                // The row to change is found by the address's ExternalId together with the user
                // id, so the address should already have been loaded or included.
                cmd.AddInputParameter("P_ADDRESSUID", OracleDbType.Varchar2, address.ExternalId, 128);
                // Unlike Include, text values are sent exactly as held on the object, without
                // RemoveDiacritics.
                cmd.AddInputParameter("P_CITY", OracleDbType.Varchar2, address.City, 100);
                cmd.AddInputParameter("P_COUNTRY", OracleDbType.Varchar2, address.Country, 100);
                cmd.AddInputParameter("P_DISTRICT", OracleDbType.Varchar2, address.District, 100);
                cmd.AddInputParameter("P_HOUSENUMBER", OracleDbType.Int32, address.HouseNumber, 38);
                cmd.AddInputParameter("P_STATE", OracleDbType.Varchar2, address.State, 2);
                cmd.AddInputParameter("P_STREET", OracleDbType.Varchar2, address.Street, 255);
                cmd.AddInputParameter("P_ZIPCODE", OracleDbType.Varchar2, address.ZipCode, 20);
                cmd.AddInputParameter("P_COMPLEMENT", OracleDbType.Varchar2, address.Complement ?? (object)DBNull.Value, 400);
                // Status is sent as a single Char; Inactivate relies on this parameter to mark the
                // row inactive.
                cmd.AddInputParameter("P_STATUS", OracleDbType.Char, address.Status);
                cmd.AddInputParameter("P_ADDRESSTYPEID", OracleDbType.Int32, (int)address.Type, 255);

                cmd.ExecuteNonQuery();

                var result = cmd.GetParameterValue<int>("P_RESULT");

                if (result != 0)
                {
                    throw new DataAccessException(result, cmd.GetParameterValue("P_RESULT_MSG").ToString());
                }
            }
        }
        /// <summary>
        /// Updates the status of the address to Inactive
        /// </summary>
        /// <param name="userExternalId">The external user id</param>
        /// <param name="address">The Address to be altered</param>
        public void Inactivate(string userExternalId, Address address)
        {
            // The caller's object is changed before the database call, so if Update throws, the
            // object still holds 'I'.
            address.Status = 'I';
            Update(userExternalId, address);
        }
    }
}
