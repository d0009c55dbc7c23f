export interface ApiClientRequestOptions {
  signal?: AbortSignal;
}

// The backend's base URL: VITE_API_URL when set, else the same origin (the dev server proxies /api).
const baseUrl: string = import.meta.env.VITE_API_URL ?? "";

// Calls managerName.methodName on the backend; the request is cancelled when options.signal aborts.
const invokeMethod = async <T>(serviceName: string, managerName: string, methodName: string, request: unknown, options?: ApiClientRequestOptions): Promise<T> => {
  const response = await fetch(`${baseUrl}/api/${managerName}/${methodName}`, {
    method: "POST",
    headers: { "Content-Type": "application/json", "X-Service": serviceName },
    body: JSON.stringify(request),
    signal: options?.signal,
  });
  if (!response.ok) throw new Error(`${managerName}.${methodName}: ${response.status}`);
  return (await response.json()) as T;
};

export default { invokeMethod };
