/*
 * Maps an order-exchange XML message onto plain classes for XmlSerializer. The classes nest from
 * the message root through Command, OrderRequest, Order, InnerOrder and RestorationOrder down to
 * order details, key/value extras and model element lists. Every element is bound in one fixed
 * namespace, so same-named elements in another namespace are left unread, while attributes carry
 * no namespace. The only logic lies in the two OrderRequests properties, which flatten the add and
 * update requests into one list for callers walking the orders. The loader path is the one value
 * set outside deserialization.
 */
namespace DentalNesting.DentalCAMReaders.CAMReader3OX {
using System.Xml.Serialization;
using System;



/// <summary>
/// XmlRoot fixes the expected root name and namespace; a document whose root differs makes
/// Deserialize throw rather than yield an empty message.
/// </summary>
[System.Xml.Serialization.XmlRootAttribute("OrderExchangeMessage", Namespace="http://schemas.3shape.com/3OX/OrderInterface/2011/01", IsNullable=false)]
public class OrderExchangeMessage {
    
    private string versionField;
    
    private string typeField;
    

    [System.Xml.Serialization.XmlAttribute("version")]
    public string Version {
        get {
            return this.versionField;
        }
        set {
            this.versionField = value;
        }
    }
    
    [System.Xml.Serialization.XmlAttribute("type")]
    public string Type {
        get {
            return this.typeField;
        }
        set {
            this.typeField = value;
        }
    }

    [System.Xml.Serialization.XmlElement("Command", Namespace="http://schemas.3shape.com/3OX/OrderInterface/2011/01")]
    public Command Command {
        get;
        set;
    }

    /// <summary>
    /// Excluded from serialization, so it stays null after Deserialize until the caller sets it,
    /// and it is never written back to XML.
    /// </summary>
    [System.Xml.Serialization.XmlIgnore]
    public string XmlLoaderFullFilePath;



    /// <summary>
    /// Builds a fresh list on every read: empty when no Command element was present, otherwise the
    /// add request and then the update request, as Command.OrderRequests gives them. Changing the
    /// returned list does not change the message.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<OrderRequest> OrderRequests
    {
        get
        {
            var lst = new System.Collections.Generic.List<OrderRequest>();
            if (this.Command != null)
            {
                lst.AddRange(Command.OrderRequests);
            }
            return lst;
        }
    }
}






public class Command {
    
    [System.Xml.Serialization.XmlElement("AddOrderRequest", Namespace="http://schemas.3shape.com/3OX/OrderInterface/2011/01")]
    public OrderRequest AddOrderRequest {
        get;
        set;
    }

    [System.Xml.Serialization.XmlElement("UpdateOrderRequest", Namespace="http://schemas.3shape.com/3OX/OrderInterface/2011/01")]
    public OrderRequest UpdateOrderRequest {
        get;
        set;
    }

    /// <summary>
    /// Yields zero, one or two entries, with add before update, and skips whichever element was
    /// absent; a message carrying both gives two requests in that order.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<OrderRequest> OrderRequests
    {
        get
        {
            var lst = new System.Collections.Generic.List<OrderRequest>();
            if (AddOrderRequest != null)
            { lst.Add(AddOrderRequest); }

            if (UpdateOrderRequest != null)
            { lst.Add(UpdateOrderRequest); }

            return lst;
        }
    }

}


public class OrderRequest {
 
    [System.Xml.Serialization.XmlElement("Order", Namespace="http://schemas.3shape.com/3OX/OrderInterface/2011/01")]
    public Order Order {
        get;
        set;
    }
}

public class Order {
    [System.Xml.Serialization.XmlElement("OrderID", Namespace="http://schemas.3shape.com/3OX/OrderInterface/2011/01")]
    public System.Guid OrderID {
        get;
        set;
    }

    [System.Xml.Serialization.XmlElement("InnerOrder", Namespace="http://schemas.3shape.com/3OX/OrderInterface/2011/01")]
    public InnerOrder InnerOrder {
        get;
        set;
    }
}

/// <summary>
/// Single-child wrapper: a missing RestorationOrder element leaves the property null, so callers
/// must check each level from Order down.
/// </summary>
public class InnerOrder {
    [System.Xml.Serialization.XmlElement("RestorationOrder", Namespace="http://schemas.3shape.com/3OX/OrderInterface/2011/01")]
    public RestorationOrder RestorationOrder {
        get;
        set;
    }
}

public class RestorationOrder {
    
    private string versionField;
    

    [System.Xml.Serialization.XmlAttribute("version")]
    public string Version {
        get {
            return this.versionField;
        }
        set {
            this.versionField = value;
        }
    }

    [System.Xml.Serialization.XmlElement("OrderInfo", Namespace="http://schemas.3shape.com/3OX/OrderInterface/2011/01")]
    public OrderInfo OrderInfo {
        get;
        set;
    }

    [System.Xml.Serialization.XmlElement("AdditionalOrderInfo", Namespace="http://schemas.3shape.com/3OX/OrderInterface/2011/01")]
    public AdditionalOrderInfo AdditionalOrderInfo {
        get;
        set;
    }

    [System.Xml.Serialization.XmlElement("ModelElements", Namespace="http://schemas.3shape.com/3OX/OrderInterface/2011/01")]
    public ModelElements  ModelElements {
        get;
        set;
    }
}

public class OrderInfo {
    [System.Xml.Serialization.XmlElement("ThreeShapeOrderNo", Namespace="http://schemas.3shape.com/3OX/OrderInterface/2011/01")]
    public string ThreeShapeOrderNo {
        get;
        set;
    }

    [System.Xml.Serialization.XmlElement("LabID", Namespace="http://schemas.3shape.com/3OX/OrderInterface/2011/01")]
    public string LabID {
        get;
        set;
    }

    [System.Xml.Serialization.XmlElement("LabName", Namespace="http://schemas.3shape.com/3OX/OrderInterface/2011/01")]
    public string LabName {
        get;
        set;
    }

    [System.Xml.Serialization.XmlElement("ShipToDifferentAddr", Namespace="http://schemas.3shape.com/3OX/OrderInterface/2011/01")]
    public string ShipToDifferentAddr {
        get;
        set;
    }

    [System.Xml.Serialization.XmlElement("OperatorID", Namespace="http://schemas.3shape.com/3OX/OrderInterface/2011/01")]
    public string OperatorID {
        get;
        set;
    }

    [System.Xml.Serialization.XmlElement("LabOperator", Namespace="http://schemas.3shape.com/3OX/OrderInterface/2011/01")]
    public string LabOperator {
        get;
        set;
    }

    [System.Xml.Serialization.XmlElement("OrderImportance", Namespace="http://schemas.3shape.com/3OX/OrderInterface/2011/01")]
    public string OrderImportance {
        get;
        set;
    }

    [System.Xml.Serialization.XmlElement("CreatedFromApp", Namespace="http://schemas.3shape.com/3OX/OrderInterface/2011/01")]
    public string CreatedFromApp {
        get;
        set;
    }

    [System.Xml.Serialization.XmlElement("RelativePos", Namespace="http://schemas.3shape.com/3OX/OrderInterface/2011/01")]
    public string RelativePos {
        get;
        set;
    }

    [System.Xml.Serialization.XmlElement("OrderRelativePositionClass", Namespace="http://schemas.3shape.com/3OX/OrderInterface/2011/01")]
    public string OrderRelativePositionClass {
        get;
        set;
    }

    [System.Xml.Serialization.XmlElement("ScanSource", Namespace="http://schemas.3shape.com/3OX/OrderInterface/2011/01")]
    public string ScanSource {
        get;
        set;
    }

    [System.Xml.Serialization.XmlElement("DeliveryDate", Namespace="http://schemas.3shape.com/3OX/OrderInterface/2011/01")]
    public System.DateTime  DeliveryDate {
        get;
        set;
    }

    [System.Xml.Serialization.XmlElement("CaseTypeID", Namespace="http://schemas.3shape.com/3OX/OrderInterface/2011/01")]
    public string CaseTypeID {
        get;
        set;
    }

    [System.Xml.Serialization.XmlElement("Material", Namespace="http://schemas.3shape.com/3OX/OrderInterface/2011/01")]
    public string Material {
        get;
        set;
    }

    [System.Xml.Serialization.XmlElement("SystemLanguage", Namespace="http://schemas.3shape.com/3OX/OrderInterface/2011/01")]
    public string SystemLanguage {
        get;
        set;
    }

    [System.Xml.Serialization.XmlElement("TraySystemType", Namespace="http://schemas.3shape.com/3OX/OrderInterface/2011/01")]
    public string TraySystemType {
        get;
        set;
    }
}

public class AdditionalOrderInfo {
    /// <summary>
    /// There is no wrapper element: each AdditionalInfoItem child becomes one array entry, and the
    /// array stays null when there are none.
    /// </summary>
    [System.Xml.Serialization.XmlElement("AdditionalInfoItem", Namespace="http://schemas.3shape.com/3OX/OrderInterface/2011/01")]
    public AdditionalInfoItem[] AdditionalInfoItems {
        get;
        set;
    }
}

public class AdditionalInfoItem {
    
    private string keyField;
    
    private string valueField;
    
    private string dataTypeField;
    

    /// <summary>
    /// Key, value and datatype are unqualified attributes kept as raw strings; nothing here
    /// converts the value according to the datatype.
    /// </summary>
    [System.Xml.Serialization.XmlAttribute("key")]
    public string Key {
        get {
            return this.keyField;
        }
        set {
            this.keyField = value;
        }
    }
    
    [System.Xml.Serialization.XmlAttribute("value")]
    public string Value {
        get {
            return this.valueField;
        }
        set {
            this.valueField = value;
        }
    }
    
    [System.Xml.Serialization.XmlAttribute("datatype")]
    public string DataType {
        get {
            return this.dataTypeField;
        }
        set {
            this.dataTypeField = value;
        }
    }

  
}

public class ModelElements {
    /// <summary>
    /// As with the info items, each ModelElement child becomes one entry directly, and the array is
    /// null when none appear.
    /// </summary>
    [System.Xml.Serialization.XmlElement("ModelElement", Namespace="http://schemas.3shape.com/3OX/OrderInterface/2011/01")]
    public ModelElement[] ModelElementList {
        get;
        set;
    }
}
}
