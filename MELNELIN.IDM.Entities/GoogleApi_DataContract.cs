/*
 * Defines the data shapes that are serialized for messaging and document services: an SMS status
 * response, a URL reply, attribute pairs, and request and response trees for document search and
 * upload. A search request nests searchDocumentRequest, Queries, Query, Arguments and Argument,
 * with each plural class wrapping a list of the singular one. A search response nests
 * SearchDocumentResponse, Items and Item, with Attrs, Resrs and Acl under each item. An upload
 * builds uploadDocument around an uploadDocumentItem that carries attributes and files as Base64
 * text. No type holds logic or shared state, and no member sets an explicit serialized name, so
 * renaming a member changes its serialized form.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace MELNELIN.IDM.Entities
{
    [Serializable]
    [DataContract]
    public class ResonseMessages
    {
        [DataMember]
        public string URLMESSAGES { get; set; }
        [DataMember]
       public List<SMSSTATUS> messageStatus= new List<SMSSTATUS>();
    }
    /// <summary>
    /// One entry of messageStatus, made of a receiver number and its message text, both declared as
    /// public fields.
    /// </summary>
    public class SMSSTATUS
    {
        [DataMember]
        public string receiverNumber;
        [DataMember]
        public string message;
    }


    /// <summary>
    /// This reply shape holds three strings; a member that is absent from incoming data stays null.
    /// </summary>
    [Serializable]
    [DataContract]
    public class GoogleApiObject
    {
        [DataMember]
        public string kind { get; set; }
        [DataMember]
        public string id { get; set; }
        [DataMember]
        public string longUrl { get; set; }
   }

    [Serializable]
    [DataContract]
    public  class IDMAtrributes
    {
        [DataMember]
        public string AttributeType { get; set; }
        [DataMember]
        public string AttributeValue { get; set; }
    }

    /// <summary>
    /// This is the root of a search request; it carries no contract attributes, so its layout comes
    /// from property names alone.
    /// </summary>
    public class searchDocumentRequest
    {
        public Queries queries { get; set; }
    }
    public class Argument
    {
        public string key { get; set; }
        /// <summary>
        /// The @ prefix lets the C# keyword operator serve as the property name, and the name
        /// itself remains operator.
        /// </summary>
        public string @operator { get; set; }
        public string value { get; set; }
        public string logicalType { get; set; }
    }

    public class Arguments
    {
        public List<Argument> argument { get; set; }
    }

    public class Query
    {
        public string entities { get; set; }
        public bool useTextSearch { get; set; }
        /// <summary>
        /// A query's filter conditions are not stored directly as a list; they sit one level down,
        /// inside Arguments.argument.
        /// </summary>
        public Arguments arguments { get; set; }
    }

    public class Queries
    {
        public List<Query> query { get; set; }
    }

    /// <summary>
    /// This is the root of a search reply, from which callers reach results through items.item.
    /// </summary>
    [DataContract]
    public class SearchDocumentResponse
    {
       [DataMember]
        public Items items { get; set; }
    }

    [DataContract]
    public class Attr
    {
        [DataMember]
        public string name { get; set; }
        [DataMember]
        public string type { get; set; }
        [DataMember]
        public string qual { get; set; }
        [DataMember]
        public string value { get; set; }
    }
    [DataContract]
    public class Attrs
    {
        [DataMember]
        public List<Attr> attr { get; set; }
    }
    [DataContract]
    public class Re
    {
        [DataMember]
        public string name { get; set; }
        [DataMember]
        public string size { get; set; }
        [DataMember]
        public string mimetype { get; set; }
        [DataMember]
        public string filename { get; set; }
        [DataMember]
        public string url { get; set; }
        [DataMember]
        public string sha256 { get; set; }
    }
    [DataContract]
    public class Resrs
    {
        [DataMember]
        public List<Re> res { get; set; }
    }
     [DataContract]
    public class Acl
    {
        [DataMember]
         public string name { get; set; }
    }
    /// <summary>
    /// Every value here is a string, including sizes, versions and timestamps, so callers must
    /// parse them, and a malformed value only surfaces at that point.
    /// </summary>
    [DataContract]
    public class Item
    {
        [DataMember]
        public string createdBy { get; set; }
        [DataMember]
        public string createdByName { get; set; }
        [DataMember]
        public string createdTS { get; set; }
        [DataMember]
        public string lastChangedBy { get; set; }
        [DataMember]
        public string lastChangedByName { get; set; }
        [DataMember]
        public string lastChangedTS { get; set; }
        [DataMember]
        public string filename { get; set; }
        [DataMember]
        public string size { get; set; }
        [DataMember]
        public string pid { get; set; }
        [DataMember]
        public string id { get; set; }
        [DataMember]
        public string version { get; set; }
        [DataMember]
        public string reprItem { get; set; }
        [DataMember]
        public string displayName { get; set; }
        [DataMember]
        public string entityName { get; set; }
        [DataMember]
        public Attrs attrs { get; set; }
        [DataMember]
        public Resrs resrs { get; set; }
        [DataMember]
        public Acl acl { get; set; }
    }
    [DataContract]
    public class Items
    {
        [DataMember]
        public string searchXQuery { get; set; }
        /// <summary>
        /// The count also arrives as text, so it has to be parsed before it can be compared with
        /// item.Count.
        /// </summary>
        [DataMember]
        public string searchCount { get; set; }
        [DataMember]
        public List<Item> item { get; set; }
    }
    public class uploadDocument
    {
        public uploadDocumentItem item { get; set; }
    }
    public class uploadDocumentAcl
    {
        public string name { get; set; }
    }

    public class uploadDocumentAttr
    {
        public string name { get; set; }
        public string value { get; set; }
    }

    public class uploadDocumentAttrs
    {
        public List<uploadDocumentAttr> attr { get; set; }
    }

    public class uploadDocumentRe
    {
        public string filename { get; set; }
        /// <summary>
        /// This holds the file content as Base64 text, so every 3 bytes of data become 4
        /// characters; for example, a 3000-byte file becomes 4000 characters.
        /// </summary>
        public string base64 { get; set; }
    }

    public class uploadDocumentResrs
    {
        public List<uploadDocumentRe> res { get; set; }
    }

    /// <summary>
    /// Each of the four parts is set on its own, and any part left unset stays null in the request
    /// that is built.
    /// </summary>
    public class uploadDocumentItem
    {
        public uploadDocumentAcl acl { get; set; }
        public string entityName { get; set; }
        public uploadDocumentAttrs attrs { get; set; }
        public uploadDocumentResrs resrs { get; set; }
    }
}
