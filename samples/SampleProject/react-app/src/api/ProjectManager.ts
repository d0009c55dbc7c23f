import { ListProjectsRequestDto, ListProjectsResponseDto } from "./AppDtos";
import ApiClient, { ApiClientRequestOptions } from "./ApiClient";

const ListProjects = (request: ListProjectsRequestDto, options?: ApiClientRequestOptions): Promise<ListProjectsResponseDto> =>
  ApiClient.invokeMethod<ListProjectsResponseDto>("Api", "ProjectManager", "ListProjects", request, options);

export default {
  ListProjects
};
