import { ProjectStatus } from "./Enums";

export interface ProjectDto {
  Id: string;
  Name: string;
  Status: ProjectStatus;
}

export interface ListProjectsRequestDto {
  NameFilter: string;
}

export interface ListProjectsResponseDto {
  Projects: ProjectDto[];
}

