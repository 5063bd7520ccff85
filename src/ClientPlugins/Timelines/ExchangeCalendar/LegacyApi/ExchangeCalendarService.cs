/*
 * Fetches calendar items from an Exchange web service over a SOAP client with basic-HTTP binding,
 * signing in with the given user name and password. GetCalendarItems builds the binding, the
 * client and a date-range calendar view, then hands them to FindCalendarItems, which sends a
 * single FindItem request and turns the first response message into calendar items or an
 * exception. The endpoint address, the error format and the enum values come from Strings and
 * ConstantTables lookups, so both stores must load before any request is sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Exchange365WS;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi
{
    public class ExchangeCalendarService
    {
        public static IEnumerable<CalendarItemType> GetCalendarItems(string username, string password, DateTime from, DateTime to)
        {
            Uri address = new Uri(Strings.GetString(8082));
            BasicHttpBinding binding = new BasicHttpBinding();
            binding.Security.Mode = (BasicHttpSecurityMode)ConstantTables.GetInt(2);
            binding.Security.Transport.ClientCredentialType = (HttpClientCredentialType)ConstantTables.GetInt(2);
            EndpointAddress endpoint = new EndpointAddress(address);
            ExchangeServicePortTypeClient client = new ExchangeServicePortTypeClient(binding, endpoint);
            client.ClientCredentials.UserName.UserName = username;
            client.ClientCredentials.UserName.Password = password;
            CalendarViewType view = new CalendarViewType { StartDate = from, EndDate = to };
            view.MaxEntriesReturned = ConstantTables.GetInt(16);
            // The generated serializer only sends MaxEntriesReturned when this flag is true, and
            // it is true only when the table value is nonzero.
            view.MaxEntriesReturnedSpecified = ConstantTables.GetInt(2) != 0;
            return FindCalendarItems(client, view);
        }

        private static IEnumerable<CalendarItemType> FindCalendarItems(ExchangeServicePortTypeClient client, CalendarViewType view)
        {
            FindItemType request = new FindItemType();
            ItemResponseShapeType shape = new ItemResponseShapeType { BaseShape = (DefaultShapeNamesType)ConstantTables.GetInt(8) };
            request.ItemShape = shape;
            request.Item = view;
            request.Traversal = (ItemQueryTraversalType)ConstantTables.GetInt(3);
            DistinguishedFolderIdType[] folderIds = new DistinguishedFolderIdType[ConstantTables.GetInt(2)];
            // The element must be created before its Id is set, and the array is attached to the
            // request beforehand; this works because the array holds a reference to the same
            // element.
            folderIds[ConstantTables.GetInt(3)] = new DistinguishedFolderIdType();
            request.ParentFolderIds = folderIds;
            folderIds[ConstantTables.GetInt(3)].Id = (DistinguishedFolderIdNameType)ConstantTables.GetInt(3);

            FindItemResponse response = client.FindItem(new FindItemRequest(null, null, null, null, (DateTimePrecisionType)ConstantTables.GetInt(3), null, request));

            var message = response.FindItemResponse1.ResponseMessages.Items[ConstantTables.GetInt(3)];
            // Any response class other than Success throws, with the response code and message
            // text placed into a stored format string.
            if (message.ResponseClass != ResponseClassType.Success)
            {
                throw new Exception(string.Format(Strings.GetString(8010), message.ResponseCode, message.MessageText));
            }

            // The cast throws InvalidCastException if the root folder holds any other kind of item
            // collection.
            ArrayOfRealItemsType items = (ArrayOfRealItemsType)((FindItemResponseMessageType)message).RootFolder.Item;
            if (items.Items == null)
            {
                // A null item list gives back a new array, with its length taken from the table,
                // rather than null.
                return new CalendarItemType[ConstantTables.GetInt(3)];
            }
            // Cast is deferred, so a non-calendar item throws only when the caller enumerates the
            // sequence.
            return items.Items.Cast<CalendarItemType>();
        }
    }
}
