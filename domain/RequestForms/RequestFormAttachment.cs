/*
 * File attached to a request form, keyed by the form and the file token.
 */
using System;
using Volo.Abp.Domain.Entities;

namespace Jalrinix.SparePartManagement.RequestForms;

public class RequestFormAttachment : Entity
{
    public Guid RequestFormId { get; protected set; }
    public string? FileToken { get; protected set; }
    public string? FileName { get; protected set; }
    public long FileSize { get; protected set; }
    public string? FileType { get; protected set; }

    protected RequestFormAttachment()
    {
    }

    public RequestFormAttachment(Guid requestFormId, string fileToken, string fileName, long fileSize, string fileType)
    {
        RequestFormId = requestFormId;
        FileToken = fileToken;
        FileName = fileName;
        FileSize = fileSize;
        FileType = fileType;
    }

    /// <summary>
    /// Composite key, so one token appears at most once per form.
    /// </summary>
    public override object[] GetKeys() => new object[] { RequestFormId, FileToken };
}
