/*
 * An image or signature file attached to a form, identified by its form id and file token rather
 * than by an id of its own.
 */
using System;
using Volo.Abp;
using Volo.Abp.Domain.Entities;

namespace Jalrinix.SparePartManagement.StoreForms;

public class StoreFormImage : Entity, ISoftDelete
{
    public bool IsDeleted { get; set; }
    public Guid StoreFormId { get; protected set; }
    public string? FileToken { get; protected set; }
    public string? FileName { get; protected set; }
    public long? FileSize { get; protected set; }
    public string? FileContentType { get; protected set; }
    public bool IsSignature { get; protected set; }

    protected StoreFormImage()
    {
    }

    public StoreFormImage(Guid storeFormId, string fileToken, string fileName, long? fileSize, string fileContentType, bool isSignature)
    {
        StoreFormId = storeFormId;
        FileToken = fileToken;
        FileName = fileName;
        FileSize = fileSize;
        FileContentType = fileContentType;
        IsSignature = isSignature;
    }

    /// <summary>
    /// The key is form id plus token. StoreForm.AddImage skips a token the form already has before
    /// adding a new image.
    /// </summary>
    public override object[] GetKeys() => new object[] { StoreFormId, FileToken };
}
