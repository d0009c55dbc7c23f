export enum ProjectStatus {
  Draft = "Draft",
  Active = "Active",
  Archived = "Archived",
}

