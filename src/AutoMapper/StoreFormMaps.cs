/*
 * Maps store forms with their items and images, and request forms with their items and
 * attachments, between entities and DTOs. On the input maps the collections and business fields
 * are ignored on the entity. DoNotValidate keeps MemberList.Source validation from demanding a
 * target for those input members.
 */
using Jalrinix.SparePartManagement.RequestForms;
using Jalrinix.SparePartManagement.StoreForms;
using Jalrinix.SparePartManagement.StoreForms.Models;

namespace Jalrinix.SparePartManagement;

public partial class SparePartManagementApplicationAutoMapperProfile
{
    partial void CreateStoreFormMaps()
    {
        CreateMap<StoreForm, StoreFormDto>().ForMember(d => d.CreatorName, o => o.Ignore());
        // The item's StoreRoomId is exposed under the name RoomId.
        CreateMap<StoreFormItem, StoreFormItemDto>().ForMember(d => d.RoomId, o => o.MapFrom(s => s.StoreRoomId));
        CreateMap<StoreFormImage, FileDescriptor>();
        CreateMap<StoreFormCreateDto, StoreForm>(AutoMapper.MemberList.Source)
            .ForMember(d => d.Items, o => o.Ignore())
            .ForMember(d => d.Images, o => o.Ignore())
            .ForSourceMember(s => s.Items, o => o.DoNotValidate())
            .ForSourceMember(s => s.Images, o => o.DoNotValidate())
            .ForSourceMember(s => s.RequestFormIsCompleted, o => o.DoNotValidate())
            .ForSourceMember(s => s.ReturnIsCompleted, o => o.DoNotValidate());
        // IncludeBase makes the update map inherit the create map's rules, so the ignores on Items
        // and Images and the validation exemptions apply to updates too.
        CreateMap<StoreFormUpdateDto, StoreForm>(AutoMapper.MemberList.Source).IncludeBase<StoreFormCreateDto, StoreForm>();
        CreateMap<StoreFormItemCreateDto, StoreFormItem>(AutoMapper.MemberList.Source)
            .ForMember(d => d.Id, o => o.Ignore())
            .ForMember(d => d.StoreRoomId, o => o.MapFrom(s => s.RoomId ?? System.Guid.Empty))
            .ForSourceMember(s => s.Id, o => o.DoNotValidate())
            .ForSourceMember(s => s.RoomId, o => o.DoNotValidate())
            .ForSourceMember(s => s.Images, o => o.DoNotValidate())
            .ForSourceMember(s => s.Children, o => o.DoNotValidate());
        CreateMap<ProductStoreData, ProductStoreDataDto>();
        CreateMap<StoreFormWithItemModel, StoreFormWithItemDto>();
        CreateMap<StoreFormProductSnapshoot, StoreFormProductSnapshootDto>();
        CreateMap<StoreFormWithProductSnapshoot, StoreFormWithProductSnapshootDto>();

        // ProcessTaskDtos is not taken from the request form and keeps its default.
        CreateMap<RequestForm, RequestFormDto>().ForMember(d => d.ProcessTaskDtos, o => o.Ignore());
        CreateMap<RequestFormItem, RequestFormItemDto>();
        CreateMap<RequestFormAttachment, RequestFormAttachmentDto>();
        CreateMap<RequestForm, RequestFormExcelDto>();
        // BusinessType, BusinessKey and BusinessName are neither copied nor validated, so the
        // mapped form keeps its own values for them.
        CreateMap<RequestFormCreateDto, RequestForm>(AutoMapper.MemberList.Source)
            .ForMember(d => d.Items, o => o.Ignore())
            .ForMember(d => d.Attachments, o => o.Ignore())
            .ForMember(d => d.BusinessType, o => o.Ignore())
            .ForMember(d => d.BusinessKey, o => o.Ignore())
            .ForMember(d => d.BusinessName, o => o.Ignore())
            .ForSourceMember(s => s.Items, o => o.DoNotValidate())
            .ForSourceMember(s => s.Attachments, o => o.DoNotValidate())
            .ForSourceMember(s => s.BusinessType, o => o.DoNotValidate())
            .ForSourceMember(s => s.BusinessKey, o => o.DoNotValidate())
            .ForSourceMember(s => s.BusinessName, o => o.DoNotValidate());
        CreateMap<RequestFormUpdateDto, RequestForm>(AutoMapper.MemberList.Source)
            .ForMember(d => d.Items, o => o.Ignore())
            .ForMember(d => d.Attachments, o => o.Ignore())
            .ForSourceMember(s => s.Items, o => o.DoNotValidate())
            .ForSourceMember(s => s.Attachments, o => o.DoNotValidate());
        // Id is ignored on both sides, so an input id never replaces the existing item's key.
        // Children is exempt from the source check.
        CreateMap<RequestFormItemUpdateDto, RequestFormItem>(AutoMapper.MemberList.Source)
            .ForMember(d => d.Id, o => o.Ignore())
            .ForSourceMember(s => s.Id, o => o.DoNotValidate())
            .ForSourceMember(s => s.Children, o => o.DoNotValidate());
    }
}
