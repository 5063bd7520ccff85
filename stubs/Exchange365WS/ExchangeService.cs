// Replacement of the Exchange Web Services client (FindItem on a calendar folder) as a WCF client over SOAP.
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Serialization;

namespace Exchange365WS;

internal static class Namespaces
{
    public const string Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
    public const string Types = "http://schemas.microsoft.com/exchange/services/2006/types";
}

[ServiceContract(Namespace = Namespaces.Messages)]
[XmlSerializerFormat]
public interface ExchangeServicePortType
{
    [OperationContract(Action = Namespaces.Messages + "/FindItem", ReplyAction = "*")]
    FindItemResponse FindItem(FindItemRequest request);
}

public class ExchangeServicePortTypeClient(Binding binding, EndpointAddress remoteAddress)
    : ClientBase<ExchangeServicePortType>(binding, remoteAddress), ExchangeServicePortType
{
    public FindItemResponse FindItem(FindItemRequest request) => Channel.FindItem(request);
}

[MessageContract(IsWrapped = false)]
public class FindItemRequest
{
    [MessageHeader(Namespace = Namespaces.Types)]
    public DateTimePrecisionType DateTimePrecision;

    [MessageBodyMember(Namespace = Namespaces.Messages, Order = 0)]
    public FindItemType FindItem;

    /// <summary>The headers given as null (impersonation, culture, version, time zone, role) are left out.</summary>
    public FindItemRequest(object? exchangeImpersonation, object? mailboxCulture, object? requestVersion, object? timeZoneContext,
        DateTimePrecisionType dateTimePrecision, object? managementRole, FindItemType findItem)
    {
        // The other five arguments are dropped even when not null, unlike the generated EWS proxy,
        // which sends each of them as its own SOAP header.
        DateTimePrecision = dateTimePrecision;
        FindItem = findItem;
    }

    public FindItemRequest()
    {
        FindItem = new FindItemType();
    }
}

[MessageContract(IsWrapped = false)]
public class FindItemResponse
{
    [MessageBodyMember(Name = "FindItemResponse", Namespace = Namespaces.Messages, Order = 0)]
    public FindItemResponseType FindItemResponse1 = new();
}

[XmlType(Namespace = Namespaces.Messages)]
public class FindItemType
{
    [XmlElement(Order = 0)]
    public ItemResponseShapeType? ItemShape { get; set; }

    /// <summary>
    /// Only CalendarView maps here; the EWS schema also lets FindItem carry other views, such as
    /// IndexedPageItemView, which this type can't send.
    /// </summary>
    [XmlElement("CalendarView", typeof(CalendarViewType), Order = 1)]
    public object? Item { get; set; }

    [XmlArray(Order = 2)]
    [XmlArrayItem("DistinguishedFolderId", typeof(DistinguishedFolderIdType), Namespace = Namespaces.Types)]
    public DistinguishedFolderIdType[]? ParentFolderIds { get; set; }

    [XmlAttribute]
    public ItemQueryTraversalType Traversal { get; set; }
}

[XmlType(Namespace = Namespaces.Types)]
public class ItemResponseShapeType
{
    public DefaultShapeNamesType BaseShape { get; set; }
}

[XmlType(Namespace = Namespaces.Types)]
public class CalendarViewType
{
    [XmlAttribute]
    public int MaxEntriesReturned { get; set; }

    [XmlIgnore]
    public bool MaxEntriesReturnedSpecified { get; set; }

    [XmlAttribute]
    public DateTime StartDate { get; set; }

    [XmlAttribute]
    public DateTime EndDate { get; set; }
}

[XmlType(Namespace = Namespaces.Types)]
public class DistinguishedFolderIdType
{
    [XmlAttribute]
    public DistinguishedFolderIdNameType Id { get; set; }
}

[XmlType(Namespace = Namespaces.Messages)]
public class FindItemResponseType
{
    public ArrayOfResponseMessagesType ResponseMessages { get; set; } = new();
}

[XmlType(Namespace = Namespaces.Messages)]
public class ArrayOfResponseMessagesType
{
    [XmlElement("FindItemResponseMessage", typeof(FindItemResponseMessageType))]
    public ResponseMessageType[] Items { get; set; } = [];
}

[XmlType(Namespace = Namespaces.Messages)]
[XmlInclude(typeof(FindItemResponseMessageType))]
public class ResponseMessageType
{
    public string? MessageText { get; set; }

    public string? ResponseCode { get; set; }

    [XmlAttribute]
    public ResponseClassType ResponseClass { get; set; }
}

[XmlType(Namespace = Namespaces.Messages)]
public class FindItemResponseMessageType : ResponseMessageType
{
    public FindItemParentType? RootFolder { get; set; }
}

[XmlType(Namespace = Namespaces.Types)]
public class FindItemParentType
{
    [XmlElement("Items", typeof(ArrayOfRealItemsType))]
    public object? Item { get; set; }
}

[XmlType(Namespace = Namespaces.Types)]
public class ArrayOfRealItemsType
{
    /// <summary>
    /// Only CalendarItem elements are mapped, with just the few properties declared below;
    /// XmlSerializer skips other item kinds and elements in a response.
    /// </summary>
    [XmlElement("CalendarItem", typeof(CalendarItemType))]
    public ItemType[]? Items { get; set; }
}

[XmlType(Namespace = Namespaces.Types)]
[XmlInclude(typeof(CalendarItemType))]
public class ItemType
{
    public ItemIdType? ItemId { get; set; }

    public string? Subject { get; set; }

    [XmlArrayItem("String")]
    public string[]? Categories { get; set; }
}

[XmlType(Namespace = Namespaces.Types)]
public class ItemIdType
{
    [XmlAttribute]
    public string? Id { get; set; }
}

[XmlType(Namespace = Namespaces.Types)]
public class CalendarItemType : ItemType
{
    public DateTime Start { get; set; }

    public DateTime End { get; set; }

    public bool IsAllDayEvent { get; set; }

    public string? Location { get; set; }
}

[XmlType(Namespace = Namespaces.Types)]
public enum DefaultShapeNamesType
{
    IdOnly,
    Default,
    AllProperties
}

[XmlType(Namespace = Namespaces.Types)]
public enum ItemQueryTraversalType
{
    Shallow,
    SoftDeleted,
    Associated
}

[XmlType(Namespace = Namespaces.Types)]
public enum DistinguishedFolderIdNameType
{
    /// <summary>
    /// Just five of the schema's distinguished folder names are declared, so others such as
    /// sentitems can't be sent.
    /// </summary>
    calendar,
    contacts,
    deleteditems,
    drafts,
    inbox
}

[XmlType(Namespace = Namespaces.Types)]
public enum DateTimePrecisionType
{
    Seconds,
    Milliseconds
}

[XmlType(Namespace = Namespaces.Types)]
public enum ResponseClassType
{
    Success,
    Warning,
    Error
}
