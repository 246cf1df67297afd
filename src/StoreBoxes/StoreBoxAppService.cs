/*
 * Exposes store boxes through ABP's standard CRUD pipeline and adds rules of its own: codes must
 * be unique or are generated from a prefix, suggest lists are synchronised on create and update,
 * and boxes can be linked to a store room area. CreateAsync and UpdateAsync validate the code
 * before the base create or repository update runs. The base create and the explicit update both
 * route input through the MapToEntityAsync overrides. Single and batch deletes both pass through
 * DeleteByIdAsync, which refuses to delete a box whose linked area is not empty.
 */
using System;
using AutoMapper.Internal;
using DataPipeline.Application.Contracts;
using Jalrinix.SparePartManagement.Localization;
using Jalrinix.SparePartManagement.Shared;
using Jalrinix.SparePartManagement.StoreBoxes.Dtos;
using Jalrinix.SparePartManagement.StoreRoomAreas;
using Microsoft.AspNetCore.Authorization;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.DistributedLocking;
using Volo.Abp.Users;
using Volo.Abp.Uow;

namespace Jalrinix.SparePartManagement.StoreBoxes
{
    /// <summary>
    /// 存储箱服务
    /// </summary>
    public class StoreBoxAppService : CrudAppService<StoreBox, StoreBoxDto, Guid, StoreBoxGetListInput, CreateUpdateStoreBoxDto, CreateUpdateStoreBoxDto>, IStoreBoxAppService, IDeleteBatchSupportted
    {
        private readonly IStoreBoxRepository _repository;
        private readonly IStoreBoxManager _storeBoxManager;
        private readonly IStoreRoomAreaManager _storeRoomAreaManager;
        private readonly IStoreRoomAreaRepository _roomAreaRepository;

        /// <summary>
        /// Reading and listing share the base permission, while create, update and delete each need
        /// their own child permission.
        /// </summary>
        protected override string GetPolicyName { get; set; } = "SparePartManagement.StoreBox";
        protected override string GetListPolicyName { get; set; } = "SparePartManagement.StoreBox";
        protected override string CreatePolicyName { get; set; } = "SparePartManagement.StoreBox.Create";
        protected override string UpdatePolicyName { get; set; } = "SparePartManagement.StoreBox.Update";
        protected override string DeletePolicyName { get; set; } = "SparePartManagement.StoreBox.Delete";
        protected IAbpDistributedLock DistributedLock => LazyServiceProvider.LazyGetRequiredService<IAbpDistributedLock>();

        public StoreBoxAppService(IStoreBoxRepository repository, IStoreBoxManager storeBoxManager, IStoreRoomAreaManager storeRoomAreaManager, IStoreRoomAreaRepository roomAreaRepository)
            : base(repository)
        {
            _repository = repository;
            // Sets the resource that the L[...] lookups below, such as "CanNotDeleteStoreBox",
            // resolve against.
            LocalizationResource = typeof(SparePartManagementResource);
            ObjectMapperContext = typeof(SparePartManagementApplicationModule);
            _storeBoxManager = storeBoxManager;
            _storeRoomAreaManager = storeRoomAreaManager;
            _roomAreaRepository = roomAreaRepository;
        }

        /// <summary>
        /// Extends the base query with a text filter that is applied only when Filter is not blank.
        /// A box matches when its code or its non-empty description contains the text, so "A1"
        /// matches code "BOX-A1".
        /// </summary>
        protected override async Task<IQueryable<StoreBox>> CreateFilteredQueryAsync(StoreBoxGetListInput input)
        {
            var queryable = await base.CreateFilteredQueryAsync(input).ConfigureAwait(false);
            return queryable
                .WhereIf(!input.Filter.IsNullOrWhiteSpace(), x => x.Code.Contains(input.Filter)
                || (!string.IsNullOrEmpty(x.Description)
                && x.Description.Contains(input.Filter)));
        }

        /// <summary>
        /// The batch delete and the base delete path both end here. A box with no area link is
        /// deleted directly. A linked box is deleted only if its area is reported empty; otherwise
        /// a localized error is thrown and nothing is removed.
        /// </summary>
        protected override async Task DeleteByIdAsync(Guid id)
        {
            var entity = await _repository.GetAsync(id).ConfigureAwait(false);
            if (entity.StoreRoomAreaId.HasValue)
            {
                if (!await _storeRoomAreaManager.IsEmptyAsync(entity.StoreRoomAreaId.Value).ConfigureAwait(false))
                {
                    throw new UserFriendlyException(L["CanNotDeleteStoreBox"]);
                }
            }
            await _repository.DeleteAsync(entity).ConfigureAwait(false);
        }

        [Authorize("SparePartManagement.StoreBox.Update")]
        public override async Task<StoreBoxDto> UpdateAsync(Guid id, CreateUpdateStoreBoxDto input)
        {
            var entity = await _repository.GetAsync(id).ConfigureAwait(false);
            // A blank code keeps the stored one, and an unchanged code skips the lookup. For
            // example, stored "B01" with input "B02" looks up "B02" and fails if another box
            // already has it.
            if (!input.Code.IsNullOrWhiteSpace() && input.Code != entity.Code)
            {
                if (await _repository.FindByCodeAsync(input.Code).ConfigureAwait(false) != null)
                {
                    throw new UserFriendlyException(L["StoreBoxCodeAlreadyExists"]);
                }
                entity.SetCode(input.Code);
            }
            entity.Description = input.Description;
            entity.Length = input.Length;
            entity.Width = input.Width;
            entity.Height = input.Height;
            // Runs after the field copies above, so the suggest list is synchronised with the
            // input on every update.
            await MapToEntityAsync(input, entity).ConfigureAwait(false);
            entity = await _repository.UpdateAsync(entity).ConfigureAwait(false);
            return await MapToGetOutputDtoAsync(entity).ConfigureAwait(false);
        }

        /// <summary>
        /// Brings the entity's suggests in line with the input. Product ids no longer listed are
        /// removed, an empty input clears them all, and each listed id is then passed to
        /// AddSuggest.
        /// </summary>
        protected override async Task MapToEntityAsync(CreateUpdateStoreBoxDto updateInput, StoreBox entity)
        {
            await base.MapToEntityAsync(updateInput, entity).ConfigureAwait(false);
            if (!updateInput.Suggests.IsNullOrEmpty())
            {
                entity.Suggests.RemoveAll(x => !updateInput.Suggests.Contains(x.ProductId));
            }
            else
            {
                entity.Suggests.Clear();
            }
            foreach (var suggest in updateInput.Suggests)
            {
                entity.AddSuggest(suggest);
            }
        }

        /// <summary>
        /// On create, the entity starts from the base mapping, and each input product id is added
        /// as a suggest only when a list is supplied.
        /// </summary>
        protected override async Task<StoreBox> MapToEntityAsync(CreateUpdateStoreBoxDto createInput)
        {
            var entity = await base.MapToEntityAsync(createInput).ConfigureAwait(false);
            if (!createInput.Suggests.IsNullOrEmpty())
            {
                foreach (var suggest in createInput.Suggests)
                {
                    entity.AddSuggest(suggest);
                }
            }
            return entity;
        }

        public override async Task<StoreBoxDto> CreateAsync(CreateUpdateStoreBoxDto input)
        {
            // An explicit code must not already exist. A blank code is replaced before the base
            // create maps the input, so the generated value is stored.
            if (!input.Code.IsNullOrWhiteSpace())
            {
                if (await _repository.FindByCodeAsync(input.Code).ConfigureAwait(false) != null)
                {
                    throw new UserFriendlyException(L["StoreBoxCodeAlreadyExists"]);
                }
            }
            else
            {
                input.Code = await _storeBoxManager.GetNextCodeAsync(input.CodePrefix).ConfigureAwait(false);
            }
            return await base.CreateAsync(input).ConfigureAwait(false);
        }

        [Authorize("SparePartManagement.StoreBox.Update")]
        public async Task LinkToStoreAreaAsync(StoreBoxLinkToStoreAreaDto input)
        {
            var entity = await _repository.GetAsync(input.StoreBoxId).ConfigureAwait(false);
            var area = await this._roomAreaRepository.FindAsync(input.StoreAreaId).ConfigureAwait(false);
            if (area == null)
            {
                throw new UserFriendlyException($"库位{input.StoreAreaId}没有找到");
            }
            entity.SetStoreRoomAreaId(input.StoreAreaId);
            await _repository.UpdateAsync(entity).ConfigureAwait(false);
        }

        [UnitOfWork]
        public async Task DeleteBatchAsync(DeleteBatchDto input)
        {
            // DeleteByIdAsync performs no permission check itself, so the delete policy is checked
            // once here before any id is processed.
            await CheckPolicyAsync(DeletePolicyName).ConfigureAwait(false);
            // Ids are deleted in order inside one unit of work. The first id that fails throws,
            // which stops the loop, so the remaining ids are not attempted.
            foreach (var id in input.Ids)
            {
                await DeleteByIdAsync(id).ConfigureAwait(false);
            }
        }
    }
}
