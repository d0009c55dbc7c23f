/*
 * Request naming a repository plus the front-end view and store files to add to it. Only the
 * repository id is set at construction, and both file lists start empty.
 */
namespace Contracts.Dto;

public class AddStoreAndViewFilesRequestDto
{
    public Guid RepositoryId { get; set; }
    
    public List<FrontEndFileDto> ViewFiles { get; set; } = [];
    
    public List<FrontEndFileDto> StoreFiles { get; set; } = [];
    
    public AddStoreAndViewFilesRequestDto(Guid repositoryId)
    {
        RepositoryId = repositoryId;
    }
}
