import { createRoot } from "react-dom/client";
import HomeView from "./views/HomeView";

document.title = import.meta.env.VITE_APP_TITLE;
createRoot(document.getElementById("root")!).render(<HomeView />);
