/*
 * Registers AutoMapper's two-way, name-matched mapping between announcements and their DTO.
 */
using Application.DTOs;
using AutoMapper;
using Core.Entities;

namespace Application.Mapping;

public class MappingProfile : Profile
{
    public MappingProfile()
    {
        CreateMap<SystemAnnouncement, SystemAnnouncementDto>().ReverseMap();
    }
}
