import { useEffect, useState } from "react";
import ProjectManager from "../api/ProjectManager";
import { ProjectDto } from "../api/AppDtos";

export default function HomeView() {
  const [projects, setProjects] = useState<ProjectDto[]>([]);
  useEffect(() => {
    ProjectManager.ListProjects({ NameFilter: "" }).then((r) => setProjects(r.Projects));
  }, []);
  return (
    <ul>
      {projects.map((p) => (
        <li key={p.Id}>{p.Name}</li>
      ))}
    </ul>
  );
}
