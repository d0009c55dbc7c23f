import path from 'node:path';
import { defineConfig, type Plugin } from 'vite';
import react from '@vitejs/plugin-react';

// Restarts the dev server when package.json or package-lock.json changes, so newly installed dependencies are picked up.
function restartOnDepsChange(): Plugin {
  return {
    name: 'restart-on-deps-change',
    configureServer(server) {
      const files = ['package.json', 'package-lock.json'].map((f) => path.resolve(server.config.root, f));
      server.watcher.add(files);
      server.watcher.on('change', (file) => {
        if (files.includes(path.resolve(file))) void server.restart();
      });
    },
  };
}

// The backend's URL comes from VITE_API_URL (App.Local sets it when it runs the app; react-app/.env otherwise).
const apiUrl = process.env.VITE_API_URL;

export default defineConfig({
  plugins: [react(), restartOnDepsChange()],
  server: apiUrl ? { proxy: { '/api': { target: apiUrl, changeOrigin: true, secure: false } } } : {},
});
