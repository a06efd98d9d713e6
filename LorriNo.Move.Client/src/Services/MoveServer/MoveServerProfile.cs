using AutoMapper;
using LorriNo.Move.Client.Models;
using LorriNo.Move.Client.Services.MoveServer.Dto;

namespace LorriNo.Move.Client.Services.MoveServer
{
    /// <summary>
    /// Packages to and from the move server's form; file write times travel as Unix seconds.
    /// </summary>
    public class MoveServerProfile : Profile
    {
        public MoveServerProfile()
        {
            CreateMap<Package, PackageDto>().ReverseMap();
            CreateMap<DuaFile, DuaFileDto>()
                .ForMember(x => x.ModificationTime, o => o.MapFrom(x => new DateTimeOffset(DateTime.SpecifyKind(x.ModificationTime, DateTimeKind.Utc)).ToUnixTimeSeconds()));
            CreateMap<DuaFileDto, DuaFile>()
                .ForMember(x => x.ModificationTime, o => o.MapFrom(x => DateTimeOffset.FromUnixTimeSeconds(x.ModificationTime).UtcDateTime));
        }
    }
}
